using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// Persists the machine relay credential.
///
/// <para>Data is AES-256-GCM sealed with a key derived deterministically from
/// the machine identity (<c>/etc/machine-id</c>, else
/// <c>/var/lib/dbus/machine-id</c>). The on-disk bytes are ciphertext, and a
/// credential copied off the box does not decrypt without this machine's
/// identity. The GCM auth tag provides integrity (tamper ⇒ decrypt fails ⇒
/// treated as absent).</para>
///
/// <para>File path: <c>/var/lib/scry/host-cred</c>, dir 0700, file 0600. Falls
/// back to a dev dir under <c>XDG_RUNTIME_DIR</c> (or the temp dir) if
/// <c>/var/lib/scry</c> isn't writable, logging a warning.</para>
/// </summary>
public sealed class MachineCredentialStore
{
    private const string CredFileName = "host-cred";
    private const string RootStateDir = "/var/lib/scry";

    // "scry-host-cred-v1" domain-separates this key from any other use of the
    // machine id.
    private static readonly byte[] KeySalt = Encoding.UTF8.GetBytes("scry-host-cred-v1");

    // Blob layout: [12-byte nonce][16-byte tag][ciphertext...].
    private const int NonceLen = 12;
    private const int TagLen = 16;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly ILogger<MachineCredentialStore> _log;
    private string? _path;
    private readonly object _gate = new();

    public MachineCredentialStore(ILogger<MachineCredentialStore> log) => _log = log;

    /// <summary>
    /// The path is resolved once, on first use, and cached. The public methods only touch it while
    /// holding _gate.
    /// </summary>
    public string CredentialPath => _path ??= ResolvePath();

    /// <summary>Load the decrypted cached credential if present + valid; else null.</summary>
    public MachineRelayCredential? TryLoad()
    {
        lock (_gate)
        {
            try
            {
                var path = CredentialPath;
                // Every failure path returns null: missing file, failed decryption, unparsable
                // JSON or a blank token. Callers cannot tell these cases apart.
                if (!File.Exists(path)) return null;
                var blob = File.ReadAllBytes(path);
                var plain = Decrypt(blob);
                if (plain is null) return null; // corrupt / wrong machine / tampered
                var cred = JsonSerializer.Deserialize<MachineRelayCredential>(plain, Json);
                if (cred is null || string.IsNullOrWhiteSpace(cred.Token)) return null;
                return cred;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "machine-cred: load failed (treating as absent)");
                return null;
            }
        }
    }

    /// <summary>Encrypt + persist (0700 dir / 0600 file on Linux).</summary>
    public void Save(MachineRelayCredential cred)
    {
        ArgumentNullException.ThrowIfNull(cred);
        lock (_gate)
        {
            try
            {
                var path = CredentialPath;
                var dir = Path.GetDirectoryName(path)!;
                Directory.CreateDirectory(dir);
                TrySetMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

                var plain = JsonSerializer.SerializeToUtf8Bytes(cred, Json);
                var blob = Encrypt(plain);
                WriteSecure(path, blob);
                _log.LogInformation("machine-cred: cached {Kind} credential (owner={Owner}) at {Path}",
                    cred.Kind, MaskUid(cred.OwnerUid), path);
            }
            catch (Exception ex)
            {
                // A failed save is logged, not thrown, so the caller carries on with the
                // credential it has in memory.
                _log.LogWarning(ex, "machine-cred: save failed; advertise-while-logged-out unavailable next boot");
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            try
            {
                var path = CredentialPath;
                if (File.Exists(path)) File.Delete(path);
                _log.LogInformation("machine-cred: cleared cached credential");
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "machine-cred: clear failed (best-effort)");
            }
        }
    }

    // === crypto ===

    private byte[] Encrypt(byte[] plaintext)
    {
        var key = DeriveKey();
        // A new random nonce is drawn on every save. AES-GCM must never reuse a nonce with the
        // same key, and the key here is fixed per machine.
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagLen];
        using (var gcm = new AesGcm(key, TagLen))
        {
            gcm.Encrypt(nonce, plaintext, ciphertext, tag);
        }
        // For a 100-byte plaintext, the blob is 12 + 16 + 100 = 128 bytes. Decrypt slices it with
        // the same offsets.
        var blob = new byte[NonceLen + TagLen + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, blob, 0, NonceLen);
        Buffer.BlockCopy(tag, 0, blob, NonceLen, TagLen);
        Buffer.BlockCopy(ciphertext, 0, blob, NonceLen + TagLen, ciphertext.Length);
        return blob;
    }

    private byte[]? Decrypt(byte[] blob)
    {
        // The smallest valid blob is 28 bytes, which holds an empty ciphertext. Anything shorter
        // cannot hold a nonce and a tag.
        if (blob.Length < NonceLen + TagLen) return null;
        var key = DeriveKey();
        var nonce = blob.AsSpan(0, NonceLen);
        var tag = blob.AsSpan(NonceLen, TagLen);
        var ciphertext = blob.AsSpan(NonceLen + TagLen);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            // The tag size has to match the 16 used in Encrypt, or the tag check fails.
            using var gcm = new AesGcm(key, TagLen);
            gcm.Decrypt(nonce, ciphertext, tag, plaintext);
            return plaintext;
        }
        catch (CryptographicException)
        {
            // Tag/auth failure = wrong machine or tampered file → treat as absent.
            return null;
        }
    }

    /// <summary>SHA256(salt || machine-id) → 32-byte AES key.</summary>
    private byte[] DeriveKey()
    {
        var machineId = ReadMachineIdentity();
        using var sha = SHA256.Create();
        var input = new byte[KeySalt.Length + machineId.Length];
        Buffer.BlockCopy(KeySalt, 0, input, 0, KeySalt.Length);
        Buffer.BlockCopy(machineId, 0, input, KeySalt.Length, machineId.Length);
        // SHA-256 yields exactly 32 bytes, which is the key size for AES-256.
        return sha.ComputeHash(input);
    }

    private byte[] ReadMachineIdentity()
    {
        foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(p))
                {
                    // Trimming drops the trailing newline, so the same id always derives the same
                    // key.
                    var text = File.ReadAllText(p).Trim();
                    if (!string.IsNullOrEmpty(text)) return Encoding.UTF8.GetBytes(text);
                }
            }
            catch { /* try next */ }
        }
        // No machine id at all — fall back to a per-install random key file so
        // behavior is still stable on this box (dev container, WSL).
        try
        {
            // The key file sits beside the credential. If it is lost, the stored credential no
            // longer decrypts and loads as absent.
            var keyFile = Path.Combine(Path.GetDirectoryName(CredentialPath)!, ".host-cred-key");
            if (File.Exists(keyFile)) return File.ReadAllBytes(keyFile);
            var fresh = RandomNumberGenerator.GetBytes(32);
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile)!);
            WriteSecure(keyFile, fresh);
            _log.LogWarning("machine-cred: no /etc/machine-id; using a dev key file {File}", keyFile);
            return fresh;
        }
        catch
        {
            // This is the last resort when even the key file cannot be read or written. The key
            // then follows the host name.
            return Encoding.UTF8.GetBytes(Environment.MachineName);
        }
    }

    // === path resolution ===

    private string ResolvePath()
    {
        try
        {
            Directory.CreateDirectory(RootStateDir);
            TrySetMode(RootStateDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // CreateDirectory succeeds on an existing directory without proving it can be written
            // to. The probe file checks that.
            if (CanWriteDirectory(RootStateDir))
                return Path.Combine(RootStateDir, CredFileName);
        }
        catch { /* not root / read-only — fall through */ }

        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // The fallback is XDG_RUNTIME_DIR/scry, or <temp>/scry-run/scry when that variable is
        // unset or empty.
        var baseDir = !string.IsNullOrEmpty(runtime)
            ? runtime!
            : Path.Combine(Path.GetTempPath(), "scry-run");
        var dir = Path.Combine(baseDir, "scry");
        Directory.CreateDirectory(dir);
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
        {
            // Changing the mode only succeeds for the owner, so this throws when another user
            // created either directory.
            const UnixFileMode ownerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
            if (string.IsNullOrEmpty(runtime)) File.SetUnixFileMode(baseDir, ownerOnly);
            File.SetUnixFileMode(dir, ownerOnly);
        }
        _log.LogWarning("machine-cred: {Root} not writable (not root?); dev fallback {Dir}", RootStateDir, dir);
        return Path.Combine(dir, CredFileName);
    }

    private static bool CanWriteDirectory(string dir)
    {
        // The random suffix together with CreateNew keeps the probe from colliding with, or
        // overwriting, an existing file.
        var probe = Path.Combine(dir, ".write-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            using (var fs = new FileStream(probe, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.DeleteOnClose,
            }))
            {
                // write one byte and close: the delete-on-close removes the probe.
                fs.WriteByte(0);
                return true;
            }
        }
        catch
        {
            return false;
        }
        finally
        {
            // This removes the probe if delete-on-close did not, for example when the write failed
            // after the file was created.
            try { if (File.Exists(probe)) File.Delete(probe); } catch { /* best-effort */ }
        }
    }

    private static void WriteSecure(string path, byte[] bytes)
    {
        var opts = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
        if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
            opts.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var fs = new FileStream(path, opts)) fs.Write(bytes, 0, bytes.Length);
        // UnixCreateMode applies only to newly created files, so a file that already existed is
        // reset to 0600 here.
        TrySetMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private static void TrySetMode(string path, UnixFileMode mode)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS()) return;
        try { File.SetUnixFileMode(path, mode); } catch { /* best-effort */ }
    }

    private static string MaskUid(string? uid)
        => string.IsNullOrEmpty(uid) ? "(none)" : uid.Length > 6 ? uid[..6] + "***" : "ba_***";
}

public sealed record MachineRelayCredential(
    string Kind,
    string Token,
    string DeviceId,
    string? OwnerUid,
    string? OwnerEmail,
    DateTimeOffset CachedAtUtc);
