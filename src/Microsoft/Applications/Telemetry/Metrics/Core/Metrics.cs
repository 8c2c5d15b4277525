/*
 * Folds metric values into a count, sum, min and max per name. On a timer it sends one Metric
 * record for each name seen since the last send, then starts over. Values can be added before
 * ConfigureAggregators, but nothing is sent until it creates the timer and sets the options that
 * Send reads.
 */
namespace Microsoft.Applications.Telemetry.Metrics.Core
{
    /// <summary>Options every aggregated metric record carries.</summary>
    public class MetricOptions
    {
        public string Unit { get; set; }
    }

    /// <summary>Aggregates metric values and sends them as records.</summary>
    public class MetricsAggregatorBuilder
    {
        /// <summary>Count, sum, min and max of each metric.</summary>
        private readonly Dictionary<string, double[]> aggregates = new Dictionary<string, double[]>();
        private MetricOptions options;
        private Timer timer;

        public void ConfigureAggregators(TimeSpan aggregationInterval, int mergeFactor, MetricOptions defaultMetricOptions)
        {
            // A merge factor of 0 would give a zero period, so it throws ArgumentException before
            // any state changes.
            Preconditions.IsTrue(mergeFactor >= 1, "mergeFactor");
            options = defaultMetricOptions ?? new MetricOptions();
            timer?.Dispose();
            // The period is the interval times mergeFactor: 100 ms with a factor of 2 sends every
            // 200 ms. Reconfiguring replaces the timer but keeps the values gathered so far.
            timer = new Timer(_ => Send(), null, aggregationInterval * mergeFactor, aggregationInterval * mergeFactor);
        }

        internal void Add(string metricName, double value)
        {
            // Send takes the same lock on the timer thread, so no value lands between its reading
            // and its clearing.
            lock (aggregates)
            {
                if (!aggregates.TryGetValue(metricName, out var aggregate))
                {
                    // The first value sets the count to 1 and the sum, min and max to itself. For
                    // L = 3, 10 and 5 this gives [1,3,3,3], then [2,13,3,10], then [3,18,3,10].
                    aggregates[metricName] = new[] { 1, value, value, value };
                    return;
                }

                aggregate[0]++;
                aggregate[1] += value;
                aggregate[2] = Math.Min(aggregate[2], value);
                aggregate[3] = Math.Max(aggregate[3], value);
            }
        }

        private void Send()
        {
            lock (aggregates)
            {
                foreach (var metric in aggregates)
                {
                    var values = metric.Value;
                    // The count is kept as a double and cast to long for the record; Unit is null
                    // unless the options gave one.
                    var properties = new Dictionary<string, object> { ["Name"] = metric.Key, ["Count"] = (long)values[0], ["Sum"] = values[1], ["Min"] = values[2], ["Max"] = values[3], ["Unit"] = options.Unit };
                    // No token or source is set here. The static manager fills them in, or
                    // discards the record without any dropped event when none is initialized.
                    StaticTelemetryManager.SendRecord(new Record { EventType = "Metric", Properties = properties });
                }

                // A name with no new values since the last send produces no record next time.
                aggregates.Clear();
            }
        }
    }
}
