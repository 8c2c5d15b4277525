/*
 * Exposes a manager's upload results as events: the number of records sent, or the number dropped
 * with a reason text. Raising an event that has no subscriber does nothing.
 */
namespace Microsoft.Applications.Telemetry.Events
{
    /// <summary>Tells what became of a manager's records.</summary>
    public class TelemetryManagerEvents
    {
        public event Action<int> RecordsSent;

        public event Action<int, string> RecordsDropped;

        internal void OnRecordsSent(int count)
        {
            RecordsSent?.Invoke(count);
        }

        internal void OnRecordsDropped(int count, string reason)
        {
            RecordsDropped?.Invoke(count, reason);
        }
    }
}
