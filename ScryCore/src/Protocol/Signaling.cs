/*
 * Signaling vocabulary: SignalKind and SignalTypes name the same five message kinds,
 * SignalSystemEvents names the system signals, and SessionRoles names the two sides of a session.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Scry.Core.Protocol
{
    /// <summary>
    /// Its members match the SignalTypes constants one for one, so add a new kind to both.
    /// </summary>
    public enum SignalKind
    {
        Offer,
        Answer,
        Ice,
        System,
        Bye,
    }
    public static class SignalTypes
    {
        public const string Offer = "offer";
        public const string Answer = "answer";
        public const string Ice = "ice";
        public const string System = "system";
        public const string Bye = "bye";
    }
    public static class SignalSystemEvents
    {
        public const string Ready = "ready";
        public const string PeerJoined = "peer_joined";
        public const string PeerLeft = "peer_left";
        public const string Replaced = "replaced";
        public const string Invite = "invite";
        public const string Error = "error";
        public const string Heartbeat = "heartbeat";
    }
    /// <summary>
    /// These are the same two strings that IDiagnosticEnvironment.ClientKind documents.
    /// </summary>
    public static class SessionRoles
    {
        public const string Host = "host";
        public const string Client = "client";
    }
}
