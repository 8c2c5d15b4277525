/// <summary>
/// Holds assembly build metadata as compile-time string constants, read through the class name; the
/// private constructor blocks instances.
/// </summary>
internal sealed class ThisAssembly
{
    internal const string AssemblyCompany = "Example Company";
    internal const string AssemblyProduct = "Data";
    internal const string AssemblyCopyright = "Copyright © 2015 Example Company. All rights reserved.";
    internal const string AssemblyConfiguration = "Release";
    /// <summary>
    /// These three version strings hold the same value, so changing only one makes them disagree.
    /// </summary>
    internal const string AssemblyVersion = "1.1.148";
    internal const string AssemblyFileVersion = "1.1.148";
    internal const string AssemblyInformationalVersion = "1.1.148";

    private ThisAssembly()
    {
    }
}
