namespace Scry.Core.Diagnostics;
/// <summary>
/// Minimal, side-effect-free abstraction over the host OS for the diagnostic bundle:
/// the throttle file location plus the client kind/version/OS used in the manifest.
/// </summary>
public interface IDiagnosticEnvironment
{
    /// <summary>"client" or "host".</summary>
    string ClientKind { get; }
    /// <summary>App assembly version.</summary>
    string ClientVersion { get; }
    /// <summary>OS description.</summary>
    string ResolveOsVersion();
    /// <summary>
    /// Absolute path to the throttle file, or null when this process must not (or cannot)
    /// read/write it.
    /// </summary>
    string? ThrottleFilePath { get; }
    /// <summary>
    /// Used for the throttle file at ThrottleFilePath.
    /// </summary>
    void WriteSecure(string path, string contents);
    /// <summary>
    /// Returns null when the file cannot be read.
    /// </summary>
    string? Read(string path);
}
