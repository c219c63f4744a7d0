/*
 * Holds the fixed strings shared across the host: the IPC protocol tag, socket paths and group,
 * agent environment variable names, posture, capture backend, credential kind and session class
 * values, plus a helper that builds per-session agent socket file names.
 */
using System.Globalization;

namespace ScryLinuxHost.Shared
{
    public static class Constants
    {
        public const string ProtocolTag = "scry.ipc.v1";
        public const string RootSocketDir = "/run/scry";
        public const string ControlSocketName = "host-control.sock";
        public const string SocketGroup = "scry";
        public const string EnvBootSecret = "SCRY_AGENT_BOOT_SECRET";
        public const string EnvAgentSocket = "SCRY_AGENT_SOCKET";
        public const string EnvSessionId = "SCRY_AGENT_SESSION_ID";
        public const string PostureUser = "user";
        public const string PostureGreeter = "greeter";
        public const string BackendX11Grab = "x11grab";
        public const string BackendPortal = "portal";
        public const string BackendStub = "stub";
        public const string CredentialKindDevice = "device";
        public const string CredentialKindAccount = "account";
        public const string PrimarySeat = "seat0";
        public const string SessionClassGreeter = "greeter";
        public const string SessionClassUser = "user";

        /// <summary>
        /// Formats with the invariant culture, so the name depends only on its inputs; for example,
        /// bootId "b1" and sessionId "s7" give "host-agent-b1-s7.sock".
        /// </summary>
        public static string AgentSocketName(string bootId, string sessionId)
            => string.Format(CultureInfo.InvariantCulture, "host-agent-{0}-{1}.sock", bootId, sessionId);
    }
}
