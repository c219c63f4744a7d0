#if WINDOWS
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Scry.Services;

/// <summary>
/// Keeps the Windows host service ("ScryHost", Scry.Host.exe beside the app) installed and running,
/// through the system's <c>sc.exe</c>; creating the service asks for elevation.
/// </summary>
public static class ServiceEnsurer
{
    public const string ServiceName = "ScryHost";

    public enum Result { Running, Started, Installed, NotInstalled, Failed }

    /// <summary>Starts the service, creating it first when it is missing.</summary>
    public static Result EnsureInstalled(ILogger? log = null)
    {
        var (code, output) = Sc($"query {ServiceName}");
        if (code == 1060)
        {
            var exe = Path.Combine(AppContext.BaseDirectory, "Scry.Host.exe");
            if (!File.Exists(exe)) { log?.LogWarning("Host service missing and {Exe} not found", exe); return Result.NotInstalled; }
            var created = RunElevated("sc.exe", $"create {ServiceName} binPath= \"{exe}\" start= auto") == 0
                && RunElevated("sc.exe", $"start {ServiceName}") is 0 or 1056;
            return created ? Result.Installed : Result.Failed;
        }
        if (code != 0) { log?.LogWarning("sc query {Service} failed ({Code})", ServiceName, code); return Result.Failed; }
        if (output.Contains("RUNNING", StringComparison.Ordinal)) return Result.Running;
        return Sc($"start {ServiceName}").Code is 0 or 1056 ? Result.Started : Result.Failed;
    }

    /// <summary>Stops the service before an update replaces its files; true when it is stopped.</summary>
    public static bool StopHostServiceForUpdate(ILogger? log = null)
    {
        var (code, output) = Sc($"query {ServiceName}");
        if (code == 1060 || output.Contains("STOPPED", StringComparison.Ordinal)) return true;
        var stop = Sc($"stop {ServiceName}").Code;
        log?.LogInformation("sc stop {Service}: {Code}", ServiceName, stop);
        for (var i = 0; i < 30; i++)
        {
            if (Sc($"query {ServiceName}").Output.Contains("STOPPED", StringComparison.Ordinal)) return true;
            Thread.Sleep(500);
        }
        return false;
    }

    private static (int Code, string Output) Sc(string args)
    {
        using var p = Process.Start(new ProcessStartInfo("sc.exe", args) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    private static int RunElevated(string file, string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden })!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return -1; // elevation declined
        }
    }
}
#endif
