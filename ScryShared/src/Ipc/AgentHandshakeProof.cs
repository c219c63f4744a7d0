using System.Security.Cryptography;
using System.Text;

namespace Scry.Shared.Ipc;

/// <summary>
/// The Windows agent pipe handshake (AgentHello → AuthChallenge → AuthProof → AuthAccepted): the
/// proof is HMAC-SHA256 under the per-boot secret over the challenge and the session id, pid and
/// version the agent announced in its AgentHello. The host service and the agent compute it the
/// same way.
/// </summary>
public static class AgentHandshakeProof
{
    public const int ChallengeBytes = 32;

    public static byte[] Compute(byte[] secret, byte[] challenge, int sessionId, int pid, string version)
    {
        var bound = Encoding.UTF8.GetBytes($"scry-ipc-v1|{sessionId}|{pid}|{version}|");
        using var hmac = new HMACSHA256(secret);
        hmac.TransformBlock(bound, 0, bound.Length, null, 0);
        hmac.TransformFinalBlock(challenge, 0, challenge.Length);
        return hmac.Hash!;
    }

    /// <summary>Constant-time compare of a received proof with the expected one.</summary>
    public static bool Verify(byte[] secret, byte[] challenge, int sessionId, int pid, string version, byte[] proof) =>
        CryptographicOperations.FixedTimeEquals(Compute(secret, challenge, sessionId, pid, version), proof);
}
