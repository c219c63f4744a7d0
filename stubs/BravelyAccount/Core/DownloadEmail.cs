// Stand-in for the maker's account library (download-link email to the account's address), written from this project's
// calls. The stand-in has no mail service: every request answers Unavailable.
using BravelyAccount.Onboarding;

namespace BravelyAccount;

public static class DownloadEmailRequests
{
    /// <summary>Asks the account service to email the app's download link for <paramref name="platform"/> to the signed-in address.</summary>
    public static Task<DownloadEmailResult> RequestDownloadEmailAsync(this BravelyAccountManager manager, DesktopPlatform platform,
        string context, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(DownloadEmailResult.Unavailable);
    }
}
