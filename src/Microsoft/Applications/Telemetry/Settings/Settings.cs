/*
 * Collects a manager's settings in a mutable builder and freezes them into the settings object the
 * manager reads. Build reads each value at the time of the call, so reassigning a builder property
 * later does not reach settings already built. The identifiers dictionary is shared, not copied. A
 * missing collector address falls back to the library default.
 */
namespace Microsoft.Applications.Telemetry.Settings
{
    /// <summary>Credentials sent as HTTP Basic credentials.</summary>
    public class AuthenticationSettings(string appId, string appSecret)
    {
        public string AppId { get; } = appId;
        public string AppSecret { get; } = appSecret;
    }

    /// <summary>Collects a telemetry manager's settings.</summary>
    public class TelemetryManagerSettingsBuilder
    {
        /// <summary>
        /// The tenant token stays null here, so the manager adds none to records that lack one.
        /// </summary>
        public TelemetryManagerSettingsBuilder(string source, AuthenticationSettings authenticationSettings, Uri collectorUri, Dictionary<string, string> identifiers)
            : this(source, null, authenticationSettings, collectorUri, identifiers)
        {
        }

        public TelemetryManagerSettingsBuilder(string source, string tenantToken, AuthenticationSettings authenticationSettings, Uri collectorUri, Dictionary<string, string> identifiers)
        {
            Source = source;
            TenantToken = tenantToken;
            AuthenticationSettings = authenticationSettings;
            CollectorUri = collectorUri;
            Identifiers = identifiers;
        }

        public string Source { get; set; }
        public string TenantToken { get; set; }
        public AuthenticationSettings AuthenticationSettings { get; set; }
        public Uri CollectorUri { get; set; }
        public Dictionary<string, string> Identifiers { get; set; }
        public bool EnableBeacons { get; set; }
        public string AdditionalPerformanceCounters { get; set; }
        /// <summary>
        /// Defaults to one minute, the same as LogConfiguration.
        /// </summary>
        public TimeSpan DefaultPerformanceCounterCadence { get; set; } = TimeSpan.FromMinutes(1);

        public TelemetryManagerSettings Build()
        {
            return new TelemetryManagerSettings(this);
        }

        internal static Dictionary<string, string> MergeWithReservedIdentifiers(Dictionary<string, string> reserved, Dictionary<string, string> additional)
        {
            // The copy starts from additional, or from reserved when additional is null, and then
            // reserved entries are written over it, so a reserved key always wins. Reserved
            // {LibraryName=X} and additional {LibraryName=Y, Team=Z} give {LibraryName=X, Team=Z}.
            var merged = new Dictionary<string, string>(additional ?? reserved);
            foreach (var entry in reserved)
            {
                merged[entry.Key] = entry.Value;
            }

            return merged;
        }
    }

    /// <summary>A read-only copy of a builder's values.</summary>
    public class TelemetryManagerSettings
    {
        internal TelemetryManagerSettings(TelemetryManagerSettingsBuilder builder)
        {
            Source = builder.Source;
            TenantToken = builder.TenantToken;
            AuthenticationSettings = builder.AuthenticationSettings;
            // A null collector becomes Constants.DefaultCollectorUri.
            CollectorUri = builder.CollectorUri ?? Constants.DefaultCollectorUri;
            Identifiers = builder.Identifiers;
            EnableBeacons = builder.EnableBeacons;
            AdditionalPerformanceCounters = builder.AdditionalPerformanceCounters;
            DefaultPerformanceCounterCadence = builder.DefaultPerformanceCounterCadence;
        }

        public string Source { get; }
        public string TenantToken { get; }
        public AuthenticationSettings AuthenticationSettings { get; }
        public Uri CollectorUri { get; }
        /// <summary>
        /// A read-only view of the builder's own dictionary, so changes made through the builder's
        /// reference still show here; it is null when none was given.
        /// </summary>
        public IReadOnlyDictionary<string, string> Identifiers { get; }
        public bool EnableBeacons { get; }
        public string AdditionalPerformanceCounters { get; }
        public TimeSpan DefaultPerformanceCounterCadence { get; }
    }
}
