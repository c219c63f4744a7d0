using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Scry.Shared.Displays;

/// <summary>The virtual display driver files shipped beside the program (<c>VirtualDisplay\</c>).</summary>
public static class VirtualDisplayBundle
{
    private static readonly string[] Files = ["MttVDD.inf", "MttVDD.dll", "mttvdd.cat"];

    public static string FolderIn(string baseDirectory) => Path.Combine(baseDirectory, "VirtualDisplay");

    /// <summary>Null when every driver file is there, else which one is missing.</summary>
    public static string? Problem(string folder) =>
        Files.FirstOrDefault(f => !File.Exists(Path.Combine(folder, f))) is { } missing ? "missing " + missing : null;
}

/// <summary>
/// What the one-time setup left behind: Scry's values under <c>HKLM\SOFTWARE\Bravely\Scry</c>, the
/// settings folder the driver reads, and whether the driver package is staged in the driver store.
/// Read by the host service and the client's second-display card.
/// </summary>
[SupportedOSPlatform("windows")]
public static class VirtualDisplaySetup
{
    private const string ScryKey = "SOFTWARE\\Bravely\\Scry";

    public static string SettingsFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Scry", "VirtualDisplay");

    public static object? ReadScry(string name)
    {
        using var key = Registry.LocalMachine.OpenSubKey(ScryKey);
        return key?.GetValue(name);
    }

    /// <summary>The setup marker: "refused", "pending:&lt;pid&gt;", or null.</summary>
    public static string? LastSetup() => ReadScry("VirtualDisplaySetup") as string;

    /// <summary>Whether a staged driver package (an <c>oem*.inf</c> in the driver store) is the virtual display's.</summary>
    public static bool IsStaged()
    {
        var inf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        try
        {
            return Directory.EnumerateFiles(inf, "oem*.inf")
                .Any(f => File.ReadAllText(f).Contains("MttVDD", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static VirtualDisplaySetupStatus Status(string infPath) =>
        VirtualDisplayPolicy.SetupStatusFrom(
            RuntimeInformation.OSArchitecture == Architecture.X64, File.Exists(infPath), IsStaged(), LastSetup(),
            pid =>
            {
                try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
                catch (ArgumentException) { return false; }
            });
}
