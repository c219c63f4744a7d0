using Scry.InstallTokens;

namespace Scry.Services.InstallTokens;

/// <summary>
/// What the launch carried for sign-in: whether <c>--install-token</c> was given, the token when a usable one was,
/// the problem when it was not, and the arguments left for the app.
/// </summary>
internal sealed record InstallTokenLaunch(bool Requested, string? Token, string? Problem, IReadOnlyList<string> Args);

/// <summary>Takes the install token out of the launch arguments (the spellings <see cref="InstallTokenArguments"/> accepts).</summary>
internal static class InstallTokenArgs
{
    public static InstallTokenLaunch Extract(IReadOnlyList<string> args, Func<TextReader> stdin)
    {
        var found = InstallTokenArguments.Extract(args, () => stdin().ReadLine());
        string? problem = found.Present && found.Token is null
            ? found.FromStdin ? "no token was read from standard input" : "--install-token was given without a token"
            : null;
        return new InstallTokenLaunch(found.Present, found.Token, problem, found.Remaining);
    }

    /// <summary>The arguments without any install token (never reads standard input).</summary>
    public static string[] Strip(IEnumerable<string>? args)
        => InstallTokenArguments.Extract((args ?? []).ToList(), () => null).Remaining.ToArray();

    /// <summary>The arguments with an install token's value masked, for logs.</summary>
    public static IReadOnlyList<string> RedactForLog(IEnumerable<string> args) => InstallTokenArguments.Redact(args.ToList());
}

/// <summary>Where a launch leaves its install token for the app to pick up.</summary>
internal interface IInstallTokenStore
{
    /// <summary>Leaves <paramref name="token"/> in the store; false with <paramref name="problem"/> when it could not.</summary>
    bool TryWrite(string token, out string problem);
#if WINDOWS

    // What the WPF client's sign-in coordinator polls (InstallTokenSignInCoordinator).
    bool Exists();

    /// <summary>Removes the file; true when it is gone.</summary>
    bool Delete();

    /// <summary>Tells one version of the file from another (null when there is none).</summary>
    string? Identity();

    InstallTokenFileRead Read();
#endif
}
#if WINDOWS

/// <summary>What the token file held when polled.</summary>
internal enum InstallTokenFileState { None, Busy, Refused, Stored }

internal readonly record struct InstallTokenFileRead(InstallTokenFileState State, string? Token = null, string? Reason = null);
#endif

/// <summary>The token file of the signed-in user (<see cref="Scry.InstallTokens.InstallTokenFile.DefaultPath"/>).</summary>
internal static class InstallTokenFile
{
    public static IInstallTokenStore ForCurrentUser() => new FileStore(Scry.InstallTokens.InstallTokenFile.DefaultPath);

    private sealed class FileStore(string path) : IInstallTokenStore
    {
        public bool TryWrite(string token, out string problem)
        {
            try
            {
                Scry.InstallTokens.InstallTokenFile.Write(path, token);
                problem = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                problem = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }
#if WINDOWS

        public bool Exists() => File.Exists(path);

        public bool Delete()
        {
            try { File.Delete(path); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            return !File.Exists(path);
        }

        public string? Identity() => File.Exists(path) ? $"{new FileInfo(path).Length}:{File.GetLastWriteTimeUtc(path).Ticks}" : null;

        /// <summary>A file still being written (locked) is Busy; a link, an empty or oversized file is refused.</summary>
        public InstallTokenFileRead Read()
        {
            var info = new FileInfo(path);
            if (!info.Exists) return new(InstallTokenFileState.None);
            if (info.LinkTarget is not null) return new(InstallTokenFileState.Refused, null, "it is a link");
            if (info.Length > 4096) return new(InstallTokenFileState.Refused, null, "it is too large");
            string text;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                text = new StreamReader(stream).ReadToEnd();
            }
            catch (IOException) { return new(InstallTokenFileState.Busy); }
            catch (UnauthorizedAccessException) { return new(InstallTokenFileState.Refused, null, "it could not be read"); }
            var token = Scry.InstallTokens.InstallTokenFile.FirstLine(text).Trim();
            return token.Length == 0 ? new(InstallTokenFileState.Refused, null, "it is empty") : new(InstallTokenFileState.Stored, token);
        }
#endif
    }
}
