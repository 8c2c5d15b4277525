/*
 * Tests each part of the library against a small HTTP collector that the test class starts on a
 * random local port. The collector flattens each uploaded record into one line of fields and
 * key=value pairs, and the asserts compare those lines joined by "|". The constructor starts the
 * collector for each test. Dispose tears telemetry down, clears this thread's context and stops
 * the listener, so each test starts uninitialized. The tests cover tokens, dropped uploads, thread
 * context, metric aggregation, trace filtering and beacons with the Records Sent counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Applications.Telemetry.Logging;
using Microsoft.Applications.Telemetry.Metrics.Core;
using Microsoft.Applications.Telemetry.Models;
using Microsoft.Applications.Telemetry.Server;
using Xunit;

namespace Microsoft.Applications.Telemetry.Tests
{
    /// <summary>Runs the jobs against an in-test collector.</summary>
    public sealed class TelemetryTests : IDisposable
    {
        private readonly HttpListener collector = new HttpListener();
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a port from 20000 to 39999.
        /// </summary>
        private readonly LogConfiguration configuration = new LogConfiguration { CollectorUri = new Uri("http://127.0.0.1:" + Random.Shared.Next(20000, 40000) + "/") };
        private readonly List<string> received = new List<string>();

        public TelemetryTests()
        {
            // With eight worker threads ready, timers, synchronous uploads and the collector loop
            // do not wait for the pool to grow.
            ThreadPool.SetMinThreads(8, 8);
            collector.Prefixes.Add(configuration.CollectorUri.ToString());
            collector.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await collector.GetContextAsync();
                    var upload = JsonDocument.Parse(context.Request.InputStream).RootElement;
                    var fields = new[] { "EventType", "TenantToken", "Source", "Properties", "Extension", "PiiKinds" };
                    lock (received)
                    {
                        // Fields are taken in order, objects are flattened to key=value, and empty
                        // fields are dropped. Event A with token T, no source and property k=v
                        // becomes "A T k=v".
                        received.AddRange(upload.GetProperty("Records").EnumerateArray().Select(r => string.Join(" ", fields.Select(f => r.GetProperty(f)).Select(e => e.ValueKind == JsonValueKind.Object ? string.Join(" ", e.EnumerateObject().Select(p => p.Name + "=" + p.Value)) : e.ToString()).Where(s => s != string.Empty))));
                    }

                    // Answers 200 with no body, which the manager counts as sent.
                    context.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            TestSupport.MoveTelemetryBackToUninitialized();
            // Context is per thread, so only the test thread's values are cleared.
            InternalLogManager.Context = null;
            collector.Stop();
        }

        [Fact]
        public void EventsReachTheCollectorWithTheirTokens()
        {
            var logger = LogManager.Initialize("T", configuration);
            Assert.Throws<InvalidOperationException>(() => LogManager.Initialize("T"));
            var sent = 0;
            ServerTelemetryManager.GetTelemetryManagerEvents().RecordsSent += count => sent += count;
            logger.LogEvent("A", new Dictionary<string, string> { { "k", "v" } });
            // This logger's token and source override the manager's defaults, so B keeps T2 and
            // S2.
            LogManager.GetLogger("T2", "S2").LogEvent("B");
            LogManager.GetTelemetryManagerForBackwardCompatibility().SendRecord(new DataModels.Record { EventType = "C" });
            LogManager.FlushAndTearDown();
            // All three records go in the teardown flush, so the sent event adds up to 3.
            Assert.Equal("A T k=v|B T2 S2|C T|3", Received() + "|" + sent);
            ServerTelemetryManager.Initialize("S", "T", configuration.CollectorUri);
            ServerTelemetryManager.SendRecords(new[] { new DataModels.Record { EventType = "D" } });
            // No flush follows, so the test polls for up to ten seconds for D to arrive.
            Assert.True(SpinWait.SpinUntil(() => Received().EndsWith("|D T S"), 10000));
        }

        [Fact]
        public void FailedUploadsAndRecordsAfterTearDownAreDropped()
        {
            // A collector address where the POST fails makes the teardown flush drop A.
            configuration.CollectorUri = new Uri("http://127.0.0.1:1/");
            var logger = LogManager.Initialize("T", configuration);
            var dropped = 0;
            ServerTelemetryManager.GetTelemetryManagerEvents().RecordsDropped += (count, reason) => dropped += count;
            logger.LogEvent("A");
            LogManager.FlushAndTearDown(BehaviorAfterDispose.StayInitialized);
            logger.LogEvent("B");
            // One drop comes from A's failed upload and one from B, logged after the manager
            // stopped.
            Assert.Equal(2, dropped);
            Assert.Throws<InvalidOperationException>(() => LogManager.Initialize("T"));
        }

        [Fact]
        public void ContextReachesTheEventsOfItsThread()
        {
            var logger = LogManager.Initialize("T", configuration);
            LogManager.SetContext(" E Mail ", "a@b.c", PiiType.Email);
            LogManager.SetContext("N", 5);
            // Overwrites N with "6" under kind None; an empty value is allowed.
            LogManager.SetContext(new Dictionary<string, string> { { "N", "6" }, { "Empty", string.Empty } });
            LogManager.SetContext("R", 0.5);
            LogManager.SemanticContext.UserId = "U";
            logger.LogEvent("A");
            var other = new Thread(() => logger.LogEvent("B"));
            other.Start();
            other.Join();
            LogManager.FlushAndTearDown();
            // Only E Mail has a PII kind, serialized as 3. B, logged on another thread, has no
            // context and only the shared UserId.
            Assert.Equal("A T E Mail=a@b.c N=6 Empty= R=0.5 UserId=U E Mail=3|B T UserId=U", Received());
            // None of these keys has an ASCII letter or digit.
            foreach (var key in new[] { null, string.Empty, "  ", "--" })
            {
                Assert.Throws<ArgumentException>(() => LogManager.SetContext(key, "x"));
            }

            Assert.Throws<ArgumentException>(() => LogManager.SetContext("K", "--"));
        }

        [Fact]
        public void MetricsAreAggregatedPerName()
        {
            Assert.Throws<ArgumentException>(() => LogManager.Metrics.ConfigureAggregators(TimeSpan.FromSeconds(1), 0));
            var logger = LogManager.Initialize("T", configuration);
            // Sends every 200 ms, so the 500 ms sleep covers a send that carries all four values.
            LogManager.Metrics.ConfigureAggregators(TimeSpan.FromMilliseconds(100), 2, new MetricOptions { Unit = "ms" });
            logger.LogMetric("L", 3);
            logger.LogMetric("L", 10);
            logger.LogMetric("L", 5);
            logger.LogMetric("Q", 1);
            Thread.Sleep(500);
            LogManager.FlushAndTearDown();
            // L folds 3, 10 and 5 into Count=3 Sum=18 Min=3 Max=10; the manager fills in token T.
            Assert.Equal("Metric T Name=L Count=3 Sum=18 Min=3 Max=10 Unit=ms|Metric T Name=Q Count=1 Sum=1 Min=1 Max=1 Unit=ms", Received());
        }

        [Fact]
        public void TraceListenersSendFilteredTraces()
        {
            Trace.Listeners.Add(new AriaTraceListener("P", "T3", collectorUri: configuration.CollectorUri));
            Trace.Listeners.Add(new AriaTraceListener("S", "T3", SourceLevels.Information, configuration.CollectorUri, true));
            Trace.TraceInformation("a");
            Trace.TraceWarning("b {0}", 1);
            Trace.WriteLine("c");
            // Closing the listeners flushes their own managers, so their records arrive without
            // any LogManager call.
            Trace.Close();
            Trace.Listeners.Clear();
            var expected = "P T3 Ast_Trace_Source Level=Warning Message=b 1|S_Information T3 Ast_Trace_Source Level=Information Message=a|S_Warning T3 Ast_Trace_Source Level=Warning Message=b 1";
            // By the expected string, P's default filter passes the warning but not the
            // information trace, and the WriteLine trace is Verbose and dropped by both.
            Assert.Equal(expected, Received());
        }

        [Fact]
        public void BeaconsSampleCountersAndUploadsAreCounted()
        {
            ServerTelemetryManager.InstallPerformanceCounterCategory();
            configuration.EnableBeacons = true;
            configuration.DefaultPerformanceCounterCadence = TimeSpan.FromMilliseconds(200);
            // \No\Such cannot be opened and is skipped; Records Sent opens because the category
            // was installed above.
            configuration.AdditionalPerformanceCounters = @"\No\Such,\TelemetryManager(StaticInstance)\Records Sent";
            LogManager.Initialize("T", configuration);
            Thread.Sleep(500);
            LogManager.FlushAndTearDown();
            Assert.Null(ServerTelemetryManager.BeaconSystemListener);
            // The first record must be a beacon sampled before any upload, so Records Sent is 0,
            // and \No\Such is absent.
            Assert.Matches(@"^Beacon T \\Processor\(_Total\)\\% Processor Time=[\d.]+ \\Memory\\Available MBytes=[1-9].* \\Process\(_Total\)\\Private Bytes=[1-9].* \\TelemetryManager\(StaticInstance\)\\Records Sent=0$", received[0]);
            // Each successful upload increments the in-process counter by its record count, so it
            // equals the number of records received.
            Assert.Equal(received.Count, new PerformanceCounter("TelemetryManager", "Records Sent", "StaticInstance").NextValue());
        }

        private string Received()
        {
            // The collector task appends to the list concurrently, so reads take the same lock.
            lock (received)
            {
                return string.Join("|", received);
            }
        }
    }
}
