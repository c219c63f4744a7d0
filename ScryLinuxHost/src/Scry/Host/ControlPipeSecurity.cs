using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Scry.Host;

/// <summary>
/// ACL helper for the named control pipe. Permits Local System and Authenticated User
/// (which includes logged-on interactive users). Any other principal connecting is
/// rejected at the OS level.
/// </summary>
[SupportedOSPlatform("windows")]
public static class ControlPipeSecurity
{
    /// <summary>
    /// <c>PipeOptions.FirstPipeInstance</c> guards against pipe-squatting: if another
    /// process already owns the pipe name, creating the server fails instead of
    /// silently joining an existing pipe. <c>PipeOptions.WriteThrough</c> disables
    /// write buffering on the pipe.
    /// </summary>
    public const PipeOptions Options = PipeOptions.WriteThrough
                                     | PipeOptions.Asynchronous
                                     | PipeOptions.FirstPipeInstance;

    /// <summary>
    /// Only these two allow rules are added; a principal matching neither gets no access when the
    /// pipe is created with this security.
    /// </summary>
    public static PipeSecurity Build()
    {
        var security = new PipeSecurity();
        // SYSTEM
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // Interactive users
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        return security;
    }
}
