/*
 * Unknown is the first member, so it is the enum's default value.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Scry.Core.Relay
{
    public enum PresenceMessageKind
    {
        Unknown,
        SystemReady,
        SystemReplaced,
        Invite,
    }
}
