using System.Runtime.InteropServices;
using System.Text;

namespace Scry.InstallTokens;

/// <summary>One install token dropped as a file for this app to pick up.</summary>
/// <remarks>
/// <para>The point of the file is that the person never pastes anything: the next time this app looks
/// in the file, it uses the token and removes it.</para>
/// <para>The client defends what it can: an owned regular file, never a symlink, size capped, never
/// logged.</para>
/// </remarks>
internal static class InstallTokenFile
{
    /// <summary>The exact file name of the drop.</summary>
    public const string FileName = "install-token";

    /// <summary>Largest file this app will read.</summary>
    public const int MaxBytes = 1024;

    /// <summary>
    /// Owner read and write only, the mode the token file is created with.
    /// </summary>
    private const UnixFileMode FileMode0600 = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    /// <summary>
    /// Owner-only directory mode, applied on a best-effort basis to the folder holding the drop.
    /// </summary>
    private const UnixFileMode DirMode0700 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    /// <summary>
    /// AT_FDCWD makes statx resolve a relative path against the current working directory.
    /// </summary>
    private const int AtFdCwd = -100;
    private const int AtSymlinkNoFollow = 0x100;
    /// <summary>
    /// With an empty path, AT_EMPTY_PATH makes statx describe dirfd itself. FStat relies on this to
    /// stat an open descriptor.
    /// </summary>
    private const int AtEmptyPath = 0x1000;
    private const int Eloop = 40; // ELOOP where open(2) refuses a symlink final component.
    /// <summary>
    /// O_RDONLY, O_NONBLOCK and O_CLOEXEC below. O_CLOEXEC keeps the descriptor from leaking into
    /// any child process started while it is open.
    /// </summary>
    private const int ORdOnly = 0;
    private const int ONonBlock = 0x800;
    private const int OCloExec = 0x80000;
    /// <summary>
    /// statx mask bits that request the type, mode, uid and size fields.
    /// </summary>
    private const uint StatxType = 0x00000001u;
    private const uint StatxMode = 0x00000002u;
    private const uint StatxUid = 0x00000008u;
    private const uint StatxSize = 0x00000200u;
    private const int Enoent = 2;
    private const int Enotdir = 20;
    /// <summary>
    /// S_IFMT isolates the file type bits of st_mode. The two constants after it are the
    /// regular-file and symlink types.
    /// </summary>
    private const ushort SIfMt = 0xF000;
    private const ushort SIfReg = 0x8000;
    private const ushort SIfLnk = 0xA000;

    // statx() on the file's open descriptor, not stat() on its path: taking a type, owner and size from
    // the path and then opening it again would leave a window for the file to be swapped between the
    // two. open() refuses a symlink at the last path component with ELOOP, and statx() then reports on
    // whichever file that descriptor is -- the open and the metadata read describe the same inode.
    // geteuid() is read at the same edge as the open, never cached. Nothing in this file logs: the file
    // holds a credential.
    [DllImport("libc", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    private static extern int statx(
        [MarshalAs(UnmanagedType.I4)] int dirfd,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
        [MarshalAs(UnmanagedType.I4)] int flags,
        uint mask,
        out StatxBuffer buffer);

    [DllImport("libc", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    private static extern int open([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

    [DllImport("libc", SetLastError = true)]
    private static extern nint read(int fd, byte[] buffer, nint count);

    [DllImport("libc", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I4)]
    private static extern int close(int fd);

    [DllImport("libc")]
    [return: MarshalAs(UnmanagedType.U4)]
    private static extern uint geteuid();

    /// <summary>
    /// Sized to the full struct statx, so the kernel's write always lands inside this buffer even
    /// though only four fields are declared.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct StatxBuffer
    {
        // struct statx from linux/stat.h; only the fields read here are declared.
        [FieldOffset(0)]
        public uint Mask;
        [FieldOffset(20)]
        public uint Uid;
        [FieldOffset(28)]
        public ushort Mode;
        [FieldOffset(40)]
        public ulong Size;
    }

    // The facts asked of statx(2): type, mode, owner and size.
    private const uint FactsMask = StatxType | StatxSize | StatxUid | StatxMode;

    /// <summary>The drop point: $XDG_CONFIG_HOME/scry-linux-host/install-token, or ~/.config/scry-linux-host/install-token.</summary>
    public static string DefaultPath
    {
        get
        {
            // An unset, empty or whitespace-only XDG_CONFIG_HOME falls back to the home directory.
            var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            if (string.IsNullOrWhiteSpace(configHome))
            {
                // With no usable home directory the path becomes
                // /.config/scry-linux-host/install-token.
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                configHome = Path.Combine(string.IsNullOrWhiteSpace(home) ? "/" : home, ".config");
            }
            return Path.Combine(configHome, "scry-linux-host", FileName);
        }
    }

    // The external edge. It first asks whether the path names anything (statx with AT_SYMLINK_NOFOLLOW
    // does not follow a final symlink and answers for the symbolic link itself), then opens the file, so
    // every reported fact is later checked against the descriptor that is actually read rather than
    // against a second path lookup.
    public static InstallTokenFileRead TryRead(
        string path,
        Func<string, InstallTokenFileFacts>? facts = null,
        uint? currentUid = null,
        Action<string>? beforeOpen = null)
    {
        // An injected facts function stands in for both the path stat and the descriptor stat.
        InstallTokenFileFacts pathFacts;
        try
        { pathFacts = (facts ?? Stat)(path); }
        catch (Exception ex)
        { return Refused($"could not be checked: {ex.GetType().Name}"); }

        // NOFOLLOW keeps the stat itself from following a final symlink.
        if (!pathFacts.Exists) { return new(InstallTokenFileStatus.Missing); }
        if (pathFacts.IsSymlink) { return Refused("is a symlink"); }

        // Runs between the path stat and the open, the gap the descriptor checks below exist to
        // close.
        if (beforeOpen is not null) { beforeOpen(path); }

        // O_NOFOLLOW refuses a symlinked final component whatever happens between the stat above and
        // this open.
        int fd;
        try { fd = open(path, OpenFlags); }
        catch (Exception ex)
        { return Refused($"could not be opened: {ex.GetType().Name}"); }
        // ENOENT or ENOTDIR here means the file vanished between the stat and the open. That
        // counts as Missing, not as a refusal.
        if (fd < 0)
        {
            var errno = Marshal.GetLastWin32Error();
            return errno switch
            {
                Enoent or Enotdir => new(InstallTokenFileStatus.Missing),
                Eloop => Refused("is a symlink"),
                _ => Refused($"could not be opened (errno {errno})"),
            };
        }

        try
        {
            InstallTokenFileFacts opened;
            // With injected facts, the path is asked again instead of the descriptor.
            try { opened = facts is not null ? facts(path) : FStat(fd); }
            catch (Exception ex)
            { return Refused($"could not be checked: {ex.GetType().Name}"); }

            // Checked on the same descriptor that will be read, so nothing is left between the
            // checks and the read for the file to be swapped into.
            if (opened.IsSymlink) { return Refused("is a symlink"); }
            if (!opened.IsRegularFile) { return Refused("is not a regular file"); }
            // An explicit currentUid replaces geteuid(), so ownership can be checked against a
            // chosen uid.
            if (opened.OwnerUid != (currentUid ?? CurrentUid())) { return Refused("is owned by another user"); }

            // Reject before reading when the declared size is already over; the loop below still counts
            // the bytes read, because the size is a claim about the file and not a bound on it.
            if (opened.Size > MaxBytes) { return Refused($"is larger than {MaxBytes / 1024} KB"); }

            // Bounded read of at most MaxBytes + 1 bytes, so an overlong or endless file is bounded
            // here rather than trusted to what the stat reported.
            var buffer = new byte[MaxBytes + 1];
            var length = 0;
            // Reads until end of file or until the buffer holds MaxBytes + 1 = 1025 bytes. A short
            // read just loops for the rest.
            while (length < buffer.Length)
            {
                // Each pass reads only into the space still free, so the total never exceeds the
                // buffer.
                var chunk = new byte[buffer.Length - length];
                // The cast cannot truncate, because a read returns at most 1025 bytes here.
                var count = (int)read(fd, chunk, chunk.Length);
                if (count < 0)
                { return Refused($"could not be read (errno {Marshal.GetLastWin32Error()})"); }
                if (count == 0) { break; }
                Array.Copy(chunk, 0, buffer, length, count);
                length += count;
            }
            // A full 1025 bytes means the file holds more than MaxBytes. The message reads "1 KB"
            // because 1024 / 1024 = 1.
            if (length > MaxBytes) { return Refused($"is larger than {MaxBytes / 1024} KB"); }

            // Invalid UTF-8 decodes to replacement characters rather than throwing.
            var token = FirstLine(Encoding.UTF8.GetString(buffer, 0, length));

            return new(InstallTokenFileStatus.Read, token);
        }
        finally
        {
            // Every return after a successful open passes through here, so the descriptor is
            // always released. The result of close is ignored.
            close(fd);
        }
    }

    private static InstallTokenFileRead Refused(string reason) => new(InstallTokenFileStatus.Refused, null, reason);

    /// <summary>The token on the first line of the file, whitespace and line ends cut off.</summary>
    /// <remarks>
    /// Only the first line, so a file with a stray blank line or a trailing newline still yields a
    /// usable token, and nothing in the rest of the file is ever used. An empty first line yields an
    /// empty string.
    /// </remarks>
    internal static string FirstLine(string text)
    {
        // Cuts at whichever of \n or \r comes first, so "abc\r\n" yields "abc".
        var lineEnd = text.IndexOfAny(['\n', '\r']);
        var line = lineEnd < 0 ? text : text[..lineEnd];
        // A UTF-8 BOM decodes to U+FEFF, and whitespace does not include it, so an editor that added one
        // would otherwise put a byte-order mark into the token.
        return line.Trim().Trim('\uFEFF').Trim();
    }

    /// <summary>Delete the file if it exists. Missing is already the desired state, false means something else went wrong.</summary>
    public static bool Delete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file, so an absent file also returns true.
            File.Delete(path);
            return true;
        }
        catch (DirectoryNotFoundException)
        {
            // The parent is gone too, which is the state the caller wanted.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Remove the file, but only if it still holds the expected token.</summary>
    /// <remarks>
    /// Used to drop a token that was spent: the file is removed rather than left behind to be picked up
    /// again, but a file that already holds a different token is left alone. A file that has gone
    /// between the check and here is just as absent as one removed.
    /// </remarks>
    public static bool DeleteIfUnchanged(string path, string token,
        Func<string, InstallTokenFileFacts>? facts = null, uint? currentUid = null)
    {
        // Compare by reading rather than by path only, so a file replaced with another token is left
        // alone.
        var read = TryRead(path, facts, currentUid);
        // Missing means the file is already gone, which is the wanted end state.
        if (read.Status is InstallTokenFileStatus.Missing) { return true; }
        if (read.Status is InstallTokenFileStatus.Read
            && !string.Equals(read.Token, token, StringComparison.Ordinal))
        {
            return false;
        }
        // Reached for a matching token and also for a Refused read, so a refused file is removed
        // as well.
        return Delete(path);
    }

    /// <summary>Write the token to <paramref name="path"/>, owner read/write only. Overwrites any existing file.</summary>
    /// <remarks>
    /// The token opens an account for as long as it stays unused, so the file is 0600 from creation and
    /// swapped into place atomically.
    /// </remarks>
    public static void Write(string path, string token)
    {
        // A null or empty token throws before anything on disk is touched.
        ArgumentException.ThrowIfNullOrEmpty(token);

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            // Creates any missing parent directories as well.
            Directory.CreateDirectory(directory);
            // Best-effort: CreateDirectory leaves an existing directory's mode as it is, so it is
            // narrowed here. Errors are swallowed: the file itself is created 0600 below.
            if (!OperatingSystem.IsWindows())
            {
                try { File.SetUnixFileMode(directory, DirMode0700); }
                catch { /* mode stays whatever it was */ }
            }
        }

        // Written beside the destination and moved over it, so a reader never sees a half-written token.
        var temporary = path + ".tmp-" + Guid.NewGuid().ToString("N");
        // The temporary name carries a fresh GUID, so two concurrent writers never open the same
        // temporary file.
        try
        {
            var options = new FileStreamOptions
            {
                // CreateNew: never writing through a symlink or onto someone else's file.
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
            };
            if (!OperatingSystem.IsWindows())
            {
                options.UnixCreateMode = FileMode0600;
            }

            using (var stream = new FileStream(temporary, options))
            {
                // Stored trimmed with one trailing newline. FirstLine strips that newline again on
                // read.
                var bytes = Encoding.UTF8.GetBytes(token.Trim() + "\n");
                stream.Write(bytes, 0, bytes.Length);
                // Reaches the disk before the rename, so a crash cannot leave an empty file under
                // the final name.
                stream.Flush(flushToDisk: true);
            }

            // A rename within one directory replaces the destination in a single step, so readers
            // see the old file or the new one, never a mix.
            File.Move(temporary, path, overwrite: true);
        }
        catch
        {
            // Removes the orphaned temporary file, then rethrows the original error unchanged.
            try { File.Delete(temporary); } catch { /* Best effort. */ }
            throw;
        }
    }

    // O_NOFOLLOW's number differs between architectures, so it is chosen by the architecture this
    // process runs on.
    /// <summary>O_NOFOLLOW for this process's architecture.</summary>
    private static int ONoFollow => RuntimeInformation.ProcessArchitecture switch
    {
        Architecture.Arm or Architecture.Arm64 => 0x8000,   // arch/arm64/include/uapi/asm/fcntl.h
        _ => 0x20000,                                       // include/uapi/asm-generic/fcntl.h
    };

    /// <summary>
    /// Read-only, no final symlink, non-blocking and close-on-exec.
    /// </summary>
    private static int OpenFlags => ORdOnly | ONoFollow | ONonBlock | OCloExec;

    /// <summary>The process's effective owner now, right at the edge -- never cached, since euid is mutable.</summary>
    internal static uint CurrentUid() => geteuid();

    /// <summary>What statx(2) reported for an open file descriptor: the file and the inode the kernel will read from are the same one.</summary>
    /// <remarks>
    /// O_NONBLOCK is what lets the open itself return on a FIFO rather than block, so it can be refused
    /// here as not a regular file.
    /// </remarks>
    internal static InstallTokenFileFacts FStat(int fd)
    {
        // Stats the descriptor itself, so the facts describe the inode that will be read.
        if (statx(fd, string.Empty, AtEmptyPath, FactsMask, out var buffer) != 0)
        { throw new IOException($"statx failed (errno {Marshal.GetLastWin32Error()})"); }

        return FromStatx(buffer);
    }

    /// <summary>What statx(2) reports for a path that is not followed at its last component.</summary>
    /// <exception cref="IOException">statx(2) failed for any reason other than the path naming nothing.</exception>
    /// <remarks>
    /// A path that names nothing comes back as all false rather than as an error.
    /// </remarks>
    internal static InstallTokenFileFacts Stat(string path)
    {
        // AT_SYMLINK_NOFOLLOW makes a final symlink report as a symlink rather than as its target.
        if (statx(AtFdCwd, path, AtSymlinkNoFollow, FactsMask, out var buffer) != 0)
        {
            var errno = Marshal.GetLastWin32Error();
            // Something in the middle of the path that is not a directory counts as nothing here
            // rather than as a failure.
            if (errno is Enoent or Enotdir) { return new(false, false, false, 0, 0); }
            throw new IOException($"statx failed (errno {errno})");
        }

        return FromStatx(buffer);
    }

    private static InstallTokenFileFacts FromStatx(StatxBuffer buffer)
    {
        // Mask the type bits rather than comparing the whole field: anything that is neither a symlink
        // nor a regular file is refused the same way.
        var type = (ushort)(buffer.Mode & SIfMt);
        // Only called after a successful statx, so Exists is always true here.
        return new(
            Exists: true,
            IsSymlink: type == SIfLnk,
            IsRegularFile: type == SIfReg,
            OwnerUid: buffer.Uid,
            // statx(2) reports a 64 bit unsigned size; clamp rather than wrap so that a file this
            // implausibly large is refused as oversized rather than read as a negative size.
            Size: (long)Math.Min(buffer.Size, (ulong)long.MaxValue));
    }
}
