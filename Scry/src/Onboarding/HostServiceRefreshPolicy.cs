namespace Scry.Onboarding;

/// <summary>
/// The refresh-then-decide step run after the host services refresh.
/// </summary>
/// <remarks>
/// The IsPro refresh is soft: a failure is reported to the caller and the decision is
/// still made on the cached state.
/// </remarks>
internal static class HostServiceRefreshPolicy
{
    /// <summary>
    /// Refresh IsPro, then decide whether to present the background refresh on the
    /// post-refresh state.
    /// </summary>
    internal static async Task<bool> ShouldPresentAsync(
        IOnboardingBackend backend,
        Action<Exception>? onRefreshFailed = null)
    {
        if (!backend.IsAuthenticated || !backend.OnboardingCompleted)
        {
            return false;
        }

        // A failed refresh still falls through to the decision on the cached IsPro.
        try
        {
            await backend.RefreshIsProAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            onRefreshFailed?.Invoke(ex);
        }

        // The backend is read again after the refresh, so the decision uses the refreshed values.
        return ScryLinuxHost.Services.HostServiceControl.ShouldPresentBackgroundRefresh(
            backend.IsAuthenticated,
            backend.IsPro,
            backend.OnboardingCompleted);
    }
}
