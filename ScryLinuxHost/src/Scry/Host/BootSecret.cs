using System.Security.Cryptography;

namespace Scry.Host;

/// <summary>
/// The 256-bit per-launch shared secret the host generates (or wraps from existing
/// bytes) and passes to each agent via the <c>SCRY_AGENT_BOOT_SECRET</c> environment
/// variable.
/// </summary>
public sealed class BootSecret
{
    /// <summary>Raw 32-byte key material.</summary>
    public byte[] Bytes { get; }

    /// <summary>Lowercase hex representation for environment-variable hand-off.</summary>
    public string HexString { get; }

    /// <summary>Per-instance identifier.</summary>
    public Guid BootId { get; }

    private BootSecret(byte[] bytes, Guid bootId)
    {
        Bytes = bytes;
        // Lowercase hex of the 32 bytes gives 64 characters; HelperLauncher builds the same
        // lowercase form from raw bytes, so both sides agree on casing.
        HexString = Convert.ToHexString(bytes).ToLowerInvariant();
        BootId = bootId;
    }

    /// <summary>
    /// Wraps a copy of an existing secret in a BootSecret. Caller is responsible for
    /// zeroing the source bytes.
    /// </summary>
    public static BootSecret FromBytes(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The copy means later zeroing or reuse of the caller's array cannot alter this instance's
        // key; the length is not checked, so any size is accepted.
        var copy = new byte[bytes.Length];
        Buffer.BlockCopy(bytes, 0, copy, 0, bytes.Length);
        return new BootSecret(copy, Guid.NewGuid());
    }

    private static BootSecret Create()
    {
        var bytes = new byte[32];
        // Filled from the cryptographic generator once per process, since Instance is created only
        // once.
        RandomNumberGenerator.Fill(bytes);
        return new BootSecret(bytes, Guid.NewGuid());
    }

    /// <summary>Process-wide singleton.</summary>
    public static BootSecret Instance { get; } = Create();
}
