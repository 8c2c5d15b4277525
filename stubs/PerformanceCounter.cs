// Stand-in for Windows performance counters, which do not exist here: reads /proc or memory.
namespace System.Diagnostics
{
    /// <summary>A category's kind.</summary>
    internal enum PerformanceCounterCategoryType
    {
        MultiInstance
    }

    /// <summary>Categories created here, with their counter.</summary>
    internal static class PerformanceCounterCategory
    {
        internal static readonly Dictionary<string, string> Counters = new Dictionary<string, string>();

        /// <summary>
        /// Sees only categories created by Create in this process, while Windows categories are
        /// machine-wide and outlive the process.
        /// </summary>
        public static bool Exists(string categoryName)
        {
            return Counters.ContainsKey(categoryName);
        }

        public static void Create(string categoryName, string categoryHelp, PerformanceCounterCategoryType categoryType, string counterName, string counterHelp)
        {
            Counters[categoryName] = counterName;
        }
    }

    /// <summary>One counter; an unknown one throws.</summary>
    internal sealed class PerformanceCounter : IDisposable
    {
        private static readonly ConcurrentDictionary<string, long> Values = new ConcurrentDictionary<string, long>();
        private readonly string path;
        private readonly bool created;
        private long[] lastTimes = new long[8];

        public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly = true)
        {
            path = categoryName + "(" + instanceName + ")\\" + counterName;
            created = PerformanceCounterCategory.Counters.GetValueOrDefault(categoryName) == counterName;
            NextValue();
        }

        public float NextValue()
        {
            switch (path)
            {
                case @"Processor(_Total)\% Processor Time":
                    var times = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(long.Parse).ToArray();
                    var spent = times.Zip(lastTimes, (now, last) => now - last).ToArray();
                    var total = spent.Sum();
                    lastTimes = times;
                    return total == 0 ? 0 : 100f * (total - spent[3] - spent[4]) / total;
                case @"Memory()\Available MBytes":
                    return long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemAvailable:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024f;
                case @"Process(_Total)\Private Bytes":
                    return Process.GetProcesses().Sum(p => p.PrivateMemorySize64);
                default:
                    return created ? Values.GetValueOrDefault(path) : throw new InvalidOperationException(path + " does not exist.");
            }
        }

        /// <summary>
        /// Ignores readOnly and keeps values per process. The Windows counter throws
        /// InvalidOperationException when it is read-only, and shares its value between processes.
        /// </summary>
        public void IncrementBy(long value)
        {
            Values.AddOrUpdate(path, value, (key, old) => old + value);
        }

        public void Dispose()
        {
        }
    }
}
