/*
 * Turns trace calls into records sent through a manager that each listener builds for itself,
 * separate from the static one. Every entry point leads to the message overload of TraceEvent,
 * which applies the filter and sends one record with the level and message. Flush, Close and
 * Dispose pass through to that manager, and records sent after Close or Dispose count as dropped.
 */
namespace Microsoft.Applications.Telemetry.Server.Exports
{
    /// <summary>Sends traces that pass its filter through its own manager.</summary>
    public class AriaTraceListenerBase : TraceListener
    {
        private readonly TelemetryManager manager;
        private readonly string traceEventName;
        private readonly bool splitTracesByLevel;

        protected AriaTraceListenerBase(TelemetryManagerSettingsBuilder builder, SourceLevels defaultFilteringLevel, string traceEventName, bool splitTracesByLevel)
        {
            // Its own TraceListener manager has a separate queue and timer, so LogManager teardown
            // does not touch it.
            manager = new TelemetryManager(builder.Build(), Constants.TelemetryManagerType.TraceListener);
            Filter = new EventTypeFilter(defaultFilteringLevel);
            this.traceEventName = traceEventName;
            this.splitTracesByLevel = splitTracesByLevel;
        }

        public override void Write(string message)
        {
            // Write and WriteLine become Verbose events, so a filter at Information drops them, as
            // with Trace.WriteLine("c") in the test.
            TraceEvent(null, null, TraceEventType.Verbose, 0, message);
        }

        public override void WriteLine(string message)
        {
            Write(message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (!Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
            {
                return;
            }

            var properties = new Dictionary<string, object> { ["Level"] = eventType.ToString(), ["Message"] = message };
            // With splitting on, the level is appended to the event name: "S" at Warning gives
            // "S_Warning".
            manager.SendRecord(new Record { EventType = splitTracesByLevel ? traceEventName + "_" + eventType : traceEventName, Properties = properties });
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // The message is formatted before filtering, so a bad format string throws even for a
            // trace the filter would drop.
            TraceEvent(eventCache, source, eventType, id, string.Format(format, args));
        }

        public override void Flush()
        {
            manager.Flush();
        }

        /// <summary>As Dispose, which .NET's Close does not call.</summary>
        public override void Close()
        {
            manager.FlushAndDispose();
        }

        protected override void Dispose(bool disposing)
        {
            // After an earlier Close this flushes an empty queue, which sends nothing.
            manager.FlushAndDispose();
            base.Dispose(disposing);
        }
    }
}
