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
}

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
    }
}
