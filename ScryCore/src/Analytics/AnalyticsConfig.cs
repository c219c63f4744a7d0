/*
 * Immutable settings for AnalyticsClient; a blank API key, host or app-events URL disables or
 * defaults the matching feature.
 */
using System;
namespace Scry.Core.Analytics
{
    public sealed record AnalyticsConfig(
        string? PostHogApiKey,
        string? PostHogHost,
        string AppSlug,
        string Platform,
        string Version,
        string InstallChannel,
        string OsName,
        string LibName,
        string? AppEventsUrl);
}
