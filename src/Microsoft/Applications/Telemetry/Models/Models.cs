/*
 * Holds the library's enums and constants: PII kinds, what teardown leaves of the static manager,
 * the default collector and upload interval, manager kinds, and the library's name and version
 * identifiers.
 */
namespace Microsoft.Applications.Telemetry.Models
{
    /// <summary>The kind of personal data a value holds.</summary>
    public enum PiiType
    {
        None,
        Identity,
        IPAddress,
        /// <summary>
        /// Serialized as its number, 3, in a record's PiiKinds.
        /// </summary>
        Email,
        Uri
    }

    /// <summary>What FlushAndTearDown leaves.</summary>
    public enum BehaviorAfterDispose
    {
        Uninitialize,
        StayInitialized
    }

    /// <summary>Library-wide values.</summary>
    internal static class Constants
    {
        internal static readonly Uri DefaultCollectorUri = new Uri("https://collector.example.com/");
        internal static readonly TimeSpan UploadInterval = TimeSpan.FromSeconds(5);

        /// <summary>
        /// The value's name becomes the instance name of the Records Sent counter.
        /// </summary>
        internal enum TelemetryManagerType
        {
            StaticInstance,
            TraceListener
        }
    }

    /// <summary>The library's own identifiers.</summary>
    internal static class LibraryInfo
    {
        internal static Dictionary<string, string> ToIdentifiers()
        {
            return new Dictionary<string, string> { { "LibraryName", ThisAssembly.AssemblyProduct }, { "LibraryVersion", ThisAssembly.AssemblyVersion } };
        }
    }
}
