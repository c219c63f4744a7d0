#if WINDOWS
using Scry.Shared.Ipc;

namespace Scry.Services;

/// <summary>
/// The WPF client's sign-out: every step runs in order against the app's windows and services
/// (<see cref="IParts"/>); a failing step is reported and the sequence carries on, so one broken
/// part never leaves the user half signed in. One run at a time.
/// </summary>
public sealed class SignOutSequence(Action<string, Exception> onStepFailed)
{
    /// <summary>What the sequence acts on.</summary>
    public interface IParts
    {
        Task EndViewerSessionAsync();
        HostStatusBody? HostStatus { get; }
        Task EndHostSessionAsync();
        Task StopAdvertisingAsync();
        void StopDeviceList();
        Task SignOutAccountAsync();
        void ForgetAccountLocally();
        void ReturnToSignIn();
    }

    private int _running;

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    /// <summary>
    /// Whether signing in turns advertising back on: it was enabled, this PC is registered, and
    /// its owner is the user who signed in (another account never starts sharing this PC).
    /// </summary>
    public static bool ResumesHostingOnSignIn(bool advertiseEnabled, bool isRegistered, string? ownerUid, string? signedInUid)
        => advertiseEnabled && isRegistered && !string.IsNullOrWhiteSpace(signedInUid)
           && string.Equals(ownerUid, signedInUid, StringComparison.Ordinal);

    public async Task RunAsync(IParts parts)
    {
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        try
        {
            await StepAsync("stop the device list", () => { parts.StopDeviceList(); return Task.CompletedTask; });
            await StepAsync("end the viewer session", parts.EndViewerSessionAsync);
            if (Scry.Shared.Session.HostBar.IsControlled(parts.HostStatus))
                await StepAsync("end the session on this PC", parts.EndHostSessionAsync);
            await StepAsync("stop advertising this PC", parts.StopAdvertisingAsync);
            await StepAsync("sign out of the account", parts.SignOutAccountAsync);
            await StepAsync("forget the account locally", () => { parts.ForgetAccountLocally(); return Task.CompletedTask; });
            await StepAsync("return to sign-in", () => { parts.ReturnToSignIn(); return Task.CompletedTask; });
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    private async Task StepAsync(string what, Func<Task> step)
    {
        try { await step().ConfigureAwait(true); }
        catch (Exception ex) { onStepFailed(what, ex); }
    }
}
#endif
