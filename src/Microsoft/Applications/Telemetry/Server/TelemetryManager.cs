using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Applications.Telemetry.DataModels;
using Microsoft.Applications.Telemetry.Diagnostics;
using Microsoft.Applications.Telemetry.Events;
using Microsoft.Applications.Telemetry.External;
using Microsoft.Applications.Telemetry.Logging;
using Microsoft.Applications.Telemetry.Metrics.Core;
using Microsoft.Applications.Telemetry.Models;
using Microsoft.Applications.Telemetry.Scheduling;
using Microsoft.Applications.Telemetry.Server.Exports;
using Microsoft.Applications.Telemetry.Settings;

namespace Microsoft.Applications.Telemetry.Server
{
    /// <summary>
    /// This class encapsulates the public log manager interface. Each method is a thin wrapper around InternalLogManager.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Semantic context should either be accessed through LogManager or ILogger interface.
        /// All core telemetry events will have the effected semantic context set in an extension.
        /// Example fields include UserId and DeviceId.
        /// </summary>
        public static ISemanticContext SemanticContext 
        {
            get 
            {
                return InternalLogManager.SemanticContext;
            }
        }

        /// <summary>
        /// Performs initialization. Will throw exception if already initialized.
        /// The settings will contain the token so additional per-listener tokens are not required.
        /// </summary>
        public static ILogger Initialize(string tenantToken)
        {
            return Initialize(tenantToken, null);
        }

        /// <summary>
        /// Performs initialization. Will throw exception if already initialized.
        /// </summary>
        public static ILogger Initialize(string tenantToken, LogConfiguration configuration)
        {
            // A null configuration, and below it a null Authentication, are replaced with defaults
            // so that the token can be assigned without further null checks.
            if (configuration == null)
            {
                configuration = new LogConfiguration();
            }

            if (configuration.Authentication == null)
            {
                configuration.Authentication = new AuthenticationConfiguration();
            }

            // The token argument always overwrites any token already set on the configuration, a
            // null one included. To mix tenants, pass null here and set the token on each
            // listener.
            configuration.Authentication.TenantToken = tenantToken;

            // Authentication settings are only defaulted when the caller left them null; settings
            // the caller supplied are kept.
            if (configuration.Authentication.AuthenticationSettings == null)
            {
                configuration.Authentication.AuthenticationSettings = ServerTelemetryManager.GetDefaultAuthenticationSettings();
            }

            // The builder is made only after every default above is filled in, so the initialized
            // settings include the token and the authentication settings.
            ServerTelemetryManager.AdvancedInitialize(configuration.GetTMBuilderFromConfig());

            // The returned logger has no override token or source, so it logs with the token held
            // in the initialized settings.
            return InternalLogManager.GetLogger(null, null);
        }

        /// <summary>
        /// Gets a log manager instance.
        /// If you override the tenantToken or source, that instance will be registered as an ExtensionHandler on the common SemanticContext
        /// when this class was initialized via LogManager.Initialize.
        /// </summary>
        /// <param name="tenantToken">You can specify an alternative tenant token but it will only be used for events logged by this ILogger instnce. To mix tenants you must call LogManager.Initialize with a null token and set the token on each listener.</param>
        /// <param name="source">Represents the log stream every event is logged in. Currently used to mark an event with trace metadata to avoid trace message loops. </param>
        public static ILogger GetLogger(string tenantToken = null, string source = null)
        {
            return InternalLogManager.GetLogger(tenantToken, source);
        }

        /// <summary>
        /// Set the context value. The value will be scoped to the current thread context until this method is called again.
        /// </summary>
        /// <param name="key">Key must not be null and must contain at least one character from the set [0-9a-zA-Z]. Leading and trailing whitespace will be ignored but internal whitespace will be allowed.</param>
        /// <param name="value">Can be null or empty, but if not, it must also contain at least one character from the set [0-9a-zA-Z].</param>
        /// <param name="piiKind">The PII kind of the value.</param>
        public static void SetContext(string key, string value, PiiType piiKind = PiiType.None)
        {
            InternalLogManager.SetContext(key, value, piiKind);
        }

        /// <summary>
        /// Set the int64 context value. The value will be scoped to the current thread context until this method is called again.
        /// </summary>
        /// <param name="key">Key must not be null and must contain at least one character from the set [0-9a-zA-Z]. Leading and trailing whitespace will be ignored but internal whitespace will be allowed.</param>
        /// <param name="value">The value to set.</param>
        public static void SetContext(string key, long value)
        {
            InternalLogManager.SetContext(key, value);
        }

        /// <summary>
        /// Set the double context value. The value will be scoped to the current thread context until this method is called again.
        /// </summary>
        /// <param name="key">Key must not be null and must contain at least one character from the set [0-9a-zA-Z]. Leading and trailing whitespace will be ignored but internal whitespace will be allowed.</param>
        /// <param name="value">The value to set.</param>
        public static void SetContext(string key, double value)
        {
            InternalLogManager.SetContext(key, value);
        }

        /// <summary>
        /// This DateTimeOffset overload is internal, so only code in this assembly can set date
        /// context values.
        /// </summary>
        internal static void SetContext(string key, DateTimeOffset value)
        {
            InternalLogManager.SetContext(key, value);
        }

        /// <summary>
        /// Set multiple properties in the current context.
        /// </summary>
        /// <param name="properties">All key/value pairs must pass the validation rules used by SetContext(key, value).</param>
        public static void SetContext(IDictionary<string, string> properties)
        {
            InternalLogManager.SetContext(properties);
        }

        /// <summary>
        /// Flushes all pending records and disposes transmission schedules.
        /// </summary>
        public static void FlushAndTearDown(BehaviorAfterDispose behaviorAfterDispose = BehaviorAfterDispose.Uninitialize)
        {
            ServerTelemetryManager.FlushAndDispose(behaviorAfterDispose);
        }

        /// <summary>
        /// Do not use. Only here to support backwards compatibility for apps using TelemetryManager directly.
        /// </summary>
        [Obsolete]
        public static ITelemetryManager GetTelemetryManagerForBackwardCompatibility()
        {
            return ServerTelemetryManager.GetInstanceForDependencyInjection();
        }

        /// <summary>
        /// This has the same effect as TestSupport.MoveTelemetryBackToUninitialized, and it also
        /// disposes the beacon listener.
        /// </summary>
        internal static void BackToUnInitialized()
        {
            ServerTelemetryManager.BackToUninitialized();
        }

        /// <summary>
        /// This class wraps access to the Aria metrics API.
        /// This is a preview feature so the contents of this class may evolve without warning.
        /// Customers are free to try this feature out, but we do not recommend using this in high volume products yet.
        /// </summary>
        public static class Metrics
        {
            /// <summary>
            /// Gets the aggregator builder to configure custom metric aggregation.
            /// </summary>
            public static MetricsAggregatorBuilder AggregatorBuilder
            {
                get { return InternalLogManager.MetricsAggregatorBuilder; }
            }

            /// <summary>
            /// Configures default metric aggregators. For custom aggregators, call methods on MetricsAggregatorBuilder directly.
            /// </summary>
            public static void ConfigureAggregators(TimeSpan aggregationInterval, int mergeFactor = 1, MetricOptions defaultMetricOptions = null)
            {
                InternalLogManager.ConfigureMetricsAggregators(aggregationInterval, mergeFactor, defaultMetricOptions);
            }
        }
    }

    /// <summary>
    /// Support Test Code
    /// DO NOT CALL THESE
    /// </summary>
    public static class TestSupport
    {
        /// <summary>
        /// Support testing. DO NOT CALL THIS MANUALLY.
        /// </summary>
        public static void MoveTelemetryBackToUninitialized()
        {
            ServerTelemetryManager.BackToUninitialized();
        }
    }

    /// <summary>
    /// Static front over StaticTelemetryManager that also owns the lifetime of the beacon listener
    /// used for performance counters.
    /// </summary>
    internal static class ServerTelemetryManager
    {
        /// <summary>
        /// These three counters are always monitored when beacons are enabled, whatever additional
        /// counters the settings name.
        /// </summary>
        internal static readonly List<string> DefaultPerfCounters = new List<string> { @"\Processor(_Total)\% Processor Time", @"\Memory\Available MBytes", @"\Process(_Total)\Private Bytes" };
        /// <summary>
        /// This is set only when the settings enable beacons, and it stays null otherwise.
        /// </summary>
        internal static SystemListener BeaconSystemListener;

        /// <summary>
        /// Each Initialize builds the settings, initializes the static instance, and then sets up
        /// beacons. Beacon setup depends on the settings being initialized first.
        /// </summary>
        public static void Initialize(string source, Uri collectorUri = null, Dictionary<string, string> additionalIdentifiers = null)
        {
            var settingsBuilder = new TelemetryManagerSettingsBuilder(source, GetDefaultAuthenticationSettings(), collectorUri, PrepareAutoIdentifiers(additionalIdentifiers));
            StaticTelemetryManager.Initialize(settingsBuilder.Build(), Constants.TelemetryManagerType.StaticInstance);
            SetupBeacons();
        }

        public static void Initialize(string source, string tenantToken, Uri collectorUri = null, Dictionary<string, string> additionalIdentifiers = null)
        {
            var settingsBuilder = new TelemetryManagerSettingsBuilder(source, tenantToken, GetDefaultAuthenticationSettings(), collectorUri, PrepareAutoIdentifiers(additionalIdentifiers));
            StaticTelemetryManager.Initialize(settingsBuilder.Build(), Constants.TelemetryManagerType.StaticInstance);
            SetupBeacons();
        }

        public static void AdvancedInitialize(TelemetryManagerSettingsBuilder settingsBuilder)
        {
            // A null builder is rejected before its identifiers are touched.
            Preconditions.IsNotNull(settingsBuilder, "settingsBuilder");
            // Caller identifiers are replaced by the library identifiers merged with them, so the
            // settings always carry the reserved library entries however the builder was made.
            settingsBuilder.Identifiers = PrepareAutoIdentifiers(settingsBuilder.Identifiers);
            StaticTelemetryManager.Initialize(settingsBuilder.Build(), Constants.TelemetryManagerType.StaticInstance);
            SetupBeacons();
        }


        public static void SendRecord(Record record)
        {
            StaticTelemetryManager.SendRecord(record);
        }

        public static void SendRecords(IEnumerable<Record> records)
        {
            StaticTelemetryManager.SendRecords(records);
        }

        public static TelemetryManagerEvents GetTelemetryManagerEvents()
        {
            return StaticTelemetryManager.GetTelemetryManagerEvents();
        }

        public static void FlushAndDispose(BehaviorAfterDispose behaviorAfterDispose = BehaviorAfterDispose.Uninitialize)
        {
            BeaconSystemListener?.Dispose();
            BeaconSystemListener = null;
            StaticTelemetryManager.FlushAndDispose(behaviorAfterDispose);
        }

        public static TelemetryManagerSettings GetImmutableTelemetryManagerSettings()
        {
            return StaticTelemetryManager.GetImmutableTelemetryManagerSettings();
        }

        public static AuthenticationSettings GetDefaultAuthenticationSettings()
        {
            return new AuthenticationSettings("YOUR_APP_ID", "YOUR_APP_SECRET"); 
        }

        public static void InstallPerformanceCounterCategory(string categoryName = "TelemetryManager")
        {
            StaticTelemetryManager.InstallPerformanceCounterCategory(categoryName);
        }

        public static ITelemetryManager GetInstanceForDependencyInjection()
        {
            return StaticTelemetryManager.GetInstanceForDependencyInjection();
        }

        internal static void BackToUninitialized()
        {
            // The beacon listener is disposed and cleared before the static manager is reset.
            // Clearing the field makes a second call skip it, and a later Initialize can create a
            // new one.
            if (BeaconSystemListener != null)
            {
                BeaconSystemListener.Dispose();
                BeaconSystemListener = null;
            }

            StaticTelemetryManager.BackToUninitialized();
        }

        /// <summary>
        /// Library identifiers are merged with the caller's identifiers, which may be null, as the
        /// trace listener passes.
        /// </summary>
        internal static Dictionary<string, string> PrepareAutoIdentifiers(Dictionary<string, string> additionalIdentifiers)
        {
            return TelemetryManagerSettingsBuilder.MergeWithReservedIdentifiers(LibraryInfo.ToIdentifiers(), additionalIdentifiers);
        }

        internal static void SetupBeacons()
        {
            // This reads the settings back from the static manager, so it must only run after
            // StaticTelemetryManager.Initialize has succeeded. Every Initialize path keeps that
            // order.
            if (ServerTelemetryManager.GetImmutableTelemetryManagerSettings().EnableBeacons)
            {
                SetupBeaconPerfCounters();
            }
        }

        internal static void SetupBeaconPerfCounters()
        {
            // The listener is assigned before any counters are scheduled, because
            // ScheduleBeaconPerfCounters calls MonitorPerfCounters on this field.
            BeaconSystemListener = new SystemListener(null);

            var additionalCounters = ServerTelemetryManager.GetImmutableTelemetryManagerSettings().AdditionalPerformanceCounters;

            // The extra counters come as one comma-separated string, and the entries are not
            // trimmed. For example, "\A\B,\C\D" adds two paths after the three defaults, giving
            // five monitored counters.
            if (!string.IsNullOrEmpty(additionalCounters))
            {
                ScheduleBeaconPerfCounters(additionalCounters.Split(',').ToList());
            }
            else
            {
                ScheduleBeaconPerfCounters();
            }
        }

        internal static void ScheduleBeaconPerfCounters(List<string> additionalPerfCounters = null)
        {
            // A fresh list is built on each call, so the shared DefaultPerfCounters list is never
            // changed. The defaults always come first, and duplicates are not removed.
            List<string> counters = new List<string>();
            counters.AddRange(ServerTelemetryManager.DefaultPerfCounters);

            if (additionalPerfCounters != null)
            {
                counters.AddRange(additionalPerfCounters);
            }

            // The sampling cadence comes from the initialized settings, the same for every counter
            // in the list.
            BeaconSystemListener.MonitorPerfCounters(counters, ServerTelemetryManager.GetImmutableTelemetryManagerSettings().DefaultPerformanceCounterCadence);
        }
    } // ServerTelemetryManager

    public class AriaTraceListener : AriaTraceListenerBase
    {
        public AriaTraceListener(string traceEventName, string tenantToken, System.Diagnostics.SourceLevels defaultFilteringLevel = System.Diagnostics.SourceLevels.Warning, Uri collectorUri = null, bool splitTracesByLevel = false)
            : base(CreateSettingsBuilder(tenantToken, collectorUri), defaultFilteringLevel, traceEventName, splitTracesByLevel)
        {
        }

        /// <summary>
        /// A trace listener builds its own settings with a fixed source name, the default
        /// authentication settings and only the library identifiers. It does not depend on
        /// LogManager having been initialized.
        /// </summary>
        static TelemetryManagerSettingsBuilder CreateSettingsBuilder(string tenantToken, Uri collectorUri)
        {
            return new TelemetryManagerSettingsBuilder(
                "Ast_Trace_Source", 
                tenantToken,
                ServerTelemetryManager.GetDefaultAuthenticationSettings(), 
                collectorUri,
                ServerTelemetryManager.PrepareAutoIdentifiers(null));
        }
    }
}
