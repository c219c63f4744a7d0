namespace Scry.InstallTokens;

/// <summary>What a read of the token file found.</summary>
/// <param name="Token">The token, when <see cref="InstallTokenFileStatus.Stored"/>.</param>
/// <param name="Reason">Why the file was unusable, when it was.</param>
internal readonly record struct InstallTokenFileRead(
    InstallTokenFileStatus Status, string? Token = null, string? Reason = null)
{
    /// <summary>The status and reason; never the token.</summary>
    public override string ToString() => Reason is not null ? $"{Status} ({Reason})" : Status.ToString();
}

/// <summary>The properties a read checks before it will hand back a secret.</summary>
/// <param name="Exists">Something is at the path.</param>
/// <param name="IsSymlink">The path is a symlink.</param>
/// <param name="IsRegularFile">The path is a regular file.</param>
/// <param name="OwnerUid">Who owns it.</param>
/// <param name="Size">Its size in bytes.</param>
internal readonly record struct InstallTokenFileFacts(
    bool Exists, bool IsSymlink, bool IsRegularFile, uint OwnerUid, long Size);
