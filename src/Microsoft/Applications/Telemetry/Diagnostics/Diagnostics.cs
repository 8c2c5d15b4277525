/*
 * Provides argument checks that throw on a false condition, and a listener that turns counter
 * paths into counters. The listener sends their sampled values as one Beacon record per timer tick
 * through the static manager. MonitorPerfCounters starts sampling and Dispose stops it.
 */
namespace Microsoft.Applications.Telemetry.Diagnostics
{
    /// <summary>Argument checks that throw on a bad value.</summary>
    internal static class Preconditions
    {
        internal static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        internal static void IsTrue(bool condition, string name)
        {
            if (!condition)
            {
                throw new ArgumentException("Invalid value.", name);
            }
        }
    }

    /// <summary>Sends counter samples as Beacon records.</summary>
    internal class SystemListener(string tenantToken) : IDisposable
    {
        private Timer timer;

        internal void MonitorPerfCounters(List<string> paths, TimeSpan cadence)
        {
            var counters = new Dictionary<string, PerformanceCounter>();
            foreach (var path in paths)
            {
                // For \Processor(_Total)\% Processor Time this gives category "Processor",
                // instance "_Total" and counter "% Processor Time"; with no parentheses, as in
                // \No\Such, the instance group is empty.
                var parts = Regex.Match(path, @"^\\([^\\(]*)(?:\((.*)\))?\\(.*)$").Groups;
                // A counter that throws InvalidOperationException when opened is skipped, so one
                // bad path drops only its own entry.
                try
                {
                    counters[path] = new PerformanceCounter(parts[1].Value, parts[3].Value, parts[2].Value, true);
                }
                catch (InvalidOperationException)
                {
                }
            }

            // The first sample comes after one cadence and then every cadence, on a thread-pool
            // thread.
            timer = new Timer(_ => SendBeacon(counters), null, cadence, cadence);
        }

        public void Dispose()
        {
            timer?.Dispose();
        }

        private void SendBeacon(Dictionary<string, PerformanceCounter> counters)
        {
            var record = new Record { EventType = "Beacon", TenantToken = tenantToken };
            foreach (var counter in counters)
            {
                // Keys are the paths as given, so a property reads like \Memory\Available
                // MBytes=1234.5.
                record.Properties[counter.Key] = counter.Value.NextValue();
            }

            StaticTelemetryManager.SendRecord(record);
        }
    }
}
