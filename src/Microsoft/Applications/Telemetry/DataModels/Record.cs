/*
 * Holds one telemetry event's fields as plain settable properties. Loggers, the metric aggregator,
 * beacons and trace listeners fill them in, and the manager serializes whole lists of them as
 * JSON.
 */
namespace Microsoft.Applications.Telemetry.DataModels
{
    /// <summary>One telemetry event, as queued and uploaded.</summary>
    public class Record
    {
        public string EventType { get; set; }
        public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
        public string TenantToken { get; set; }
        public string Source { get; set; }
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
        /// <summary>
        /// Maps a property key to its PII kind; Logger copies only entries whose kind is not None.
        /// </summary>
        public Dictionary<string, PiiType> PiiKinds { get; set; } = new Dictionary<string, PiiType>();
        public Dictionary<string, string> Extension { get; set; } = new Dictionary<string, string>();
    }
}
