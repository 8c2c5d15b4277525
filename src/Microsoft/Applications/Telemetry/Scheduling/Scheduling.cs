/*
 * Queues records in memory and uploads the whole queue as one JSON POST with Basic credentials,
 * every five seconds and on flush. Each upload raises the sent or dropped event, and a successful
 * one also increments a Records Sent counter once a counter category is installed.
 * StaticTelemetryManager holds the single manager behind the logging API. Initialize must come
 * first, and it can be called again only after teardown has cleared the instance.
 */
namespace Microsoft.Applications.Telemetry.Scheduling
{
    /// <summary>Queues records and uploads them on a timer and on flush.</summary>
    internal class TelemetryManager : ITelemetryManager
    {
        /// <summary>
        /// One HttpClient is shared by every manager, including the trace listeners' managers.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly ConcurrentQueue<Record> queue = new ConcurrentQueue<Record>();
        private readonly Timer timer;
        private bool disposed;

        internal TelemetryManager(TelemetryManagerSettings settings, Constants.TelemetryManagerType type)
        {
            Settings = settings;
            Type = type;
            // The timer starts at construction, so uploads begin with no further call; the first
            // comes after five seconds.
            timer = new Timer(_ => Flush(), null, Constants.UploadInterval, Constants.UploadInterval);
        }

        internal TelemetryManagerSettings Settings { get; }
        internal TelemetryManagerEvents Events { get; } = new TelemetryManagerEvents();
        internal Constants.TelemetryManagerType Type { get; }

        public void SendRecord(Record record)
        {
            // After Stop, each record is counted as dropped with reason "disposed" instead of
            // being queued.
            if (disposed)
            {
                Events.OnRecordsDropped(1, "disposed");
                return;
            }

            // A record that already has a token or source keeps it; metric, beacon and
            // compatibility records get the manager's defaults, as record C gets T in the test.
            record.TenantToken ??= Settings.TenantToken;
            record.Source ??= Settings.Source;
            queue.Enqueue(record);
        }

        public void SendRecords(IEnumerable<Record> records)
        {
            foreach (var record in records)
            {
                SendRecord(record);
            }
        }

        /// <summary>Uploads the queue; never throws.</summary>
        internal void Flush()
        {
            // The lock stops the timer and an explicit flush from uploading at the same time.
            // SendRecord does not take it, so records queued during an upload wait for the next
            // flush.
            lock (queue)
            {
                var records = new List<Record>();
                while (queue.TryDequeue(out var record))
                {
                    records.Add(record);
                }

                // An empty queue sends no request and raises no event.
                if (records.Count == 0)
                {
                    return;
                }

                try
                {
                    // The body has two members: the settings' Identifiers and the drained Records
                    // array.
                    var request = new HttpRequestMessage(HttpMethod.Post, Settings.CollectorUri) { Content = new StringContent(JsonSerializer.Serialize(new { Settings.Identifiers, Records = records }), Encoding.UTF8, "application/json") };
                    // Inside the try, so null authentication settings make the batch count as a
                    // failed upload.
                    var credentials = Settings.AuthenticationSettings.AppId + ":" + Settings.AuthenticationSettings.AppSecret;
                    request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));
                    // The send is synchronous, so the lock is held for the whole upload; a
                    // non-success status throws into the catch.
                    Client.Send(request).EnsureSuccessStatusCode();
                }
                catch (Exception e)
                {
                    // The whole batch is dropped, not requeued, with the exception message as the
                    // reason.
                    Events.OnRecordsDropped(records.Count, e.Message);
                    return;
                }

                // Only successful uploads are counted, per manager type.
                if (StaticTelemetryManager.CounterCategoryName != null)
                {
                    using var counter = new PerformanceCounter(StaticTelemetryManager.CounterCategoryName, "Records Sent", Type.ToString(), false);
                    counter.IncrementBy(records.Count);
                }

                Events.OnRecordsSent(records.Count);
            }
        }

        internal void Stop()
        {
            timer.Dispose();
            disposed = true;
        }

        internal void FlushAndDispose()
        {
            // Stopping first means new records are refused, while records already queued are still
            // uploaded by the flush.
            Stop();
            Flush();
        }
    }

    /// <summary>Holds the one manager that LogManager works through.</summary>
    internal static class StaticTelemetryManager
    {
        private static TelemetryManager instance;

        internal static string CounterCategoryName;

        internal static void Initialize(TelemetryManagerSettings settings, Constants.TelemetryManagerType type)
        {
            // This throws while an instance is held, including after teardown with
            // StayInitialized.
            if (instance != null)
            {
                throw new InvalidOperationException("Telemetry is already initialized.");
            }

            instance = new TelemetryManager(settings, type);
        }

        internal static void SendRecord(Record record)
        {
            // Before Initialize, or after the instance is cleared, records vanish with no dropped
            // event.
            instance?.SendRecord(record);
        }

        internal static void SendRecords(IEnumerable<Record> records)
        {
            instance?.SendRecords(records);
        }

        internal static TelemetryManagerEvents GetTelemetryManagerEvents()
        {
            // Held throws InvalidOperationException when no manager is initialized, and the
            // getters below follow the same rule.
            return Held().Events;
        }

        internal static void FlushAndDispose(BehaviorAfterDispose behaviorAfterDispose)
        {
            Held().FlushAndDispose();
            // StayInitialized keeps the stopped instance, so later records count as dropped and
            // Initialize still throws.
            if (behaviorAfterDispose == BehaviorAfterDispose.Uninitialize)
            {
                instance = null;
            }
        }

        internal static TelemetryManagerSettings GetImmutableTelemetryManagerSettings()
        {
            return Held().Settings;
        }

        internal static ITelemetryManager GetInstanceForDependencyInjection()
        {
            return Held();
        }

        internal static void BackToUninitialized()
        {
            // Stops without flushing, so queued records are lost and no event fires.
            instance?.Stop();
            instance = null;
        }

        internal static void InstallPerformanceCounterCategory(string categoryName)
        {
            // Creates the category with its one counter, Records Sent, only if it is missing.
            // CounterCategoryName is set either way, which turns on counting in Flush.
            if (!PerformanceCounterCategory.Exists(categoryName))
            {
                PerformanceCounterCategory.Create(categoryName, string.Empty, PerformanceCounterCategoryType.MultiInstance, "Records Sent", string.Empty);
            }

            CounterCategoryName = categoryName;
        }

        private static TelemetryManager Held()
        {
            if (instance == null)
            {
                throw new InvalidOperationException("Telemetry is not initialized.");
            }

            return instance;
        }
    }
}
