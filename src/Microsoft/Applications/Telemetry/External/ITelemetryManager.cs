namespace Microsoft.Applications.Telemetry.External
{
    /// <summary>Sends records to the collector.</summary>
    public interface ITelemetryManager
    {
        void SendRecord(Record record);

        void SendRecords(IEnumerable<Record> records);
    }
}
