/*
 * Defines the logging interfaces and configuration, and a logger that builds each event from three
 * sources before handing it to the static manager: the calling thread's context, the call's
 * properties and the process-wide semantic context. Metric values go instead into one shared
 * aggregator. InternalLogManager holds the shared state: one semantic context and one aggregator
 * for the process, plus a per-thread context record filled by SetContext. LogConfiguration
 * converts itself into a settings builder for the manager.
 */
namespace Microsoft.Applications.Telemetry.Logging
{
    /// <summary>Logs events and metric values.</summary>
    public interface ILogger
    {
        void LogEvent(string eventName, IDictionary<string, string> properties = null);

        void LogMetric(string metricName, double value);
    }

    /// <summary>Values put into every event's extension.</summary>
    public interface ISemanticContext
    {
        string UserId { get; set; }
        string DeviceId { get; set; }
    }

    /// <summary>The authentication part of a log configuration.</summary>
    public class AuthenticationConfiguration
    {
        public string TenantToken { get; set; }
        public AuthenticationSettings AuthenticationSettings { get; set; }
    }

    /// <summary>The settings LogManager.Initialize starts with.</summary>
    public class LogConfiguration
    {
        public AuthenticationConfiguration Authentication { get; set; }
        public string Source { get; set; }
        public Uri CollectorUri { get; set; }
        public bool EnableBeacons { get; set; }
        public string AdditionalPerformanceCounters { get; set; }
        public TimeSpan DefaultPerformanceCounterCadence { get; set; } = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Dereferences Authentication, so calling this while Authentication is null throws
        /// NullReferenceException; identifiers are passed as null.
        /// </summary>
        internal TelemetryManagerSettingsBuilder GetTMBuilderFromConfig()
        {
            return new TelemetryManagerSettingsBuilder(Source, Authentication.TenantToken, Authentication.AuthenticationSettings, CollectorUri, null)
            {
                EnableBeacons = EnableBeacons,
                AdditionalPerformanceCounters = AdditionalPerformanceCounters,
                DefaultPerformanceCounterCadence = DefaultPerformanceCounterCadence
            };
        }
    }

    /// <summary>The semantic context of all loggers.</summary>
    internal class SemanticContext : ISemanticContext
    {
        public string UserId { get; set; }
        public string DeviceId { get; set; }
    }

    /// <summary>Logs records through the static manager.</summary>
    internal class Logger(string tenantToken, string source) : ILogger
    {
        public void LogEvent(string eventName, IDictionary<string, string> properties = null)
        {
            // A thread that never called SetContext has a null context; an empty Record then lets
            // the copies below find empty dictionaries.
            var context = InternalLogManager.Context ?? new Record();
            // The context's properties are copied, so later SetContext calls do not change this
            // event; the call's own properties are written afterwards and win on a shared key.
            var record = new Record { EventType = eventName, TenantToken = tenantToken, Source = source, Properties = new Dictionary<string, object>(context.Properties) };
            // Keys set with kind None are left out, so PiiKinds lists only keys marked with a real
            // kind.
            foreach (var kind in context.PiiKinds.Where(k => k.Value != PiiType.None))
            {
                record.PiiKinds[kind.Key] = kind.Value;
            }

            foreach (var property in properties ?? new Dictionary<string, string>())
            {
                record.Properties[property.Key] = property.Value;
            }

            var semanticContext = InternalLogManager.SemanticContext;
            // Only non-null values are added. The semantic context is shared by all threads, so an
            // event logged on another thread still gets UserId, as event B in the context test
            // shows.
            foreach (var (key, value) in new[] { ("UserId", semanticContext.UserId), ("DeviceId", semanticContext.DeviceId) }.Where(e => e.Item2 != null))
            {
                record.Extension[key] = value;
            }

            StaticTelemetryManager.SendRecord(record);
        }

        public void LogMetric(string metricName, double value)
        {
            // The logger's token and source are not attached; the aggregate record gets the
            // manager's defaults when it is queued.
            InternalLogManager.MetricsAggregatorBuilder.Add(metricName, value);
        }
    }

    /// <summary>The loggers' shared state.</summary>
    internal static class InternalLogManager
    {
        /// <summary>
        /// Shared by every logger and thread, unlike the thread-static Context below.
        /// </summary>
        internal static readonly SemanticContext SemanticContext = new SemanticContext();
        internal static readonly MetricsAggregatorBuilder MetricsAggregatorBuilder = new MetricsAggregatorBuilder();

        /// <summary>The thread's context values and PII kinds.</summary>
        [ThreadStatic]
        internal static Record Context;

        /// <summary>
        /// Each call makes a new Logger, which holds only its token and source.
        /// </summary>
        internal static ILogger GetLogger(string tenantToken, string source)
        {
            return new Logger(tenantToken, source);
        }

        internal static void SetContext(string key, object value, PiiType piiKind = PiiType.None)
        {
            // The key needs at least one ASCII letter or digit: null, "", "  " and "--" all throw
            // ArgumentException.
            Preconditions.IsTrue(key != null && key.Any(char.IsAsciiLetterOrDigit), "key");
            // A non-empty string value also needs one ASCII letter or digit, so "--" fails. Empty
            // strings, non-strings such as 5 or 0.5, and null all pass.
            Preconditions.IsTrue(!(value is string text) || text.Length == 0 || text.Any(char.IsAsciiLetterOrDigit), "value");
            Context ??= new Record();
            // Keys are trimmed, so " E Mail " is stored as "E Mail". A later call with the same
            // key overwrites both the value and the kind, as when "N" goes from 5 to "6" in the
            // test.
            Context.Properties[key.Trim()] = value;
            Context.PiiKinds[key.Trim()] = piiKind;
        }

        internal static void SetContext(IDictionary<string, string> properties)
        {
            // Each entry is set with kind None, which also clears any PII kind set earlier for
            // that key. If an entry is invalid, the call throws after the entries before it were
            // already stored.
            foreach (var property in properties)
            {
                SetContext(property.Key, property.Value);
            }
        }

        internal static void ConfigureMetricsAggregators(TimeSpan aggregationInterval, int mergeFactor, MetricOptions defaultMetricOptions)
        {
            MetricsAggregatorBuilder.ConfigureAggregators(aggregationInterval, mergeFactor, defaultMetricOptions);
        }
    }
}
