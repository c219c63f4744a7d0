using Velopack;

namespace Scry.Services;

/// <summary>
/// Velopack's install/update/uninstall hooks. Velopack starts the app with its hook arguments around an install or
/// update; <see cref="RunBeforeWpf"/> handles them (exiting the process when a hook asks for it) before any UI exists.
/// </summary>
internal static class VelopackHooks
{
    public static void RunBeforeWpf(string[] args)
    {
        try
        {
            VelopackApp.Build().SetArgs(args).Run();
        }
        catch (Exception ex)
        {
            // A run that Velopack did not install has no hooks to serve; that is not a reason to stop the app.
            DiagnosticLogBuffer.Shared.Add("warn", "update", "Velopack hooks could not run", ex);
        }
    }
}
