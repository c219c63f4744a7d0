using System.Reflection;

namespace ScryLinuxHost.Utilities;

/// <summary>
/// Product-wide constants shared by the Linux client, host service and agent.
/// </summary>
public static class Constants
{
    /// <summary>
    /// The running program's version: the entry assembly's informational version without its
    /// "+commit" suffix, "0.0.0" when none is stamped.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    private static string ReadVersion()
    {
        var raw = (Assembly.GetEntryAssembly() ?? typeof(Constants).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var plus = raw?.IndexOf('+') ?? -1;
        return string.IsNullOrWhiteSpace(raw) ? "0.0.0" : plus >= 0 ? raw[..plus] : raw;
    }
}
