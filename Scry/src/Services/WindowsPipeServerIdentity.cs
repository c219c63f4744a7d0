using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Scry.Services;

// Client-side check that a pipe answering under our name belongs to the elevated service,
// not a squatter. The pipe's creator becomes the pipe object's owner, so a pipe created by
// the elevated service is owned by LocalSystem or Administrators, while a squatter launched
// by the signed-in user owns its own pipe and fails the check.
[SupportedOSPlatform("windows")]
internal static class WindowsPipeServerIdentity
{
    // Owner boundary, not a token-field comparison: the owner is the one identity the
    // kernel records independently of which process opened the handle. A pipe created by a
    // non-elevated caller reports a regular user SID here; an elevated owner reports
    // LocalSystem or Administrators.
    public static bool IsTrustedOwner(SecurityIdentifier owner) =>
        owner != null &&
        (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) ||
         owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));

    /// <summary>
    /// Any exception, whether from a disconnected race or a denied descriptor read, counts as
    /// untrusted, never trusted.
    /// </summary>
    public static bool ServerIsTrusted(PipeStream pipe)
    {
        try
        {
            return IsTrustedOwner(TryGetPipeOwner(pipe));
        }
        catch
        {
            // An unreadable descriptor is not evidence of trust.
            return false;
        }
    }

    /// <summary>
    /// A null or disconnected pipe yields null, which IsTrustedOwner rejects.
    /// </summary>
    public static SecurityIdentifier TryGetPipeOwner(PipeStream pipe)
    {
        if (pipe is null || !pipe.IsConnected)
            return null;

        // Only the owner is read, which needs read-control access on the handle; the DACL plays no
        // part in the decision.
        return pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
    }
}
