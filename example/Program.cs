// The library's example: logs each input line as an event, a metric and a warning trace.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Microsoft.Applications.Telemetry.Logging;
using Microsoft.Applications.Telemetry.Server;

// The collector address in args[0] goes to both the logger configuration and the trace listener,
// so events, metrics and traces all go to the same collector; args[1] is the tenant token for
// both.
var collector = new Uri(args[0]);
var logger = LogManager.Initialize(args[1], new LogConfiguration { CollectorUri = collector, EnableBeacons = true, DefaultPerformanceCounterCadence = TimeSpan.FromSeconds(1) });
LogManager.Metrics.ConfigureAggregators(TimeSpan.FromSeconds(1));
Trace.Listeners.Add(new AriaTraceListener("Trace", args[1], collectorUri: collector));
for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
{
    logger.LogEvent("Line", new Dictionary<string, string> { { "Text", line } });
    logger.LogMetric("Length", line.Length);
    Trace.TraceWarning(line);
}

// Waits past the one-second metric and beacon timers after the last line, so they can fire once
// more before teardown.
Thread.Sleep(1500);
// Trace.Close closes every listener, including the one added above, which flushes that listener's
// records.
Trace.Close();
LogManager.FlushAndTearDown();
