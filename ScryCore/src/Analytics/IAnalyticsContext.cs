/*
 * Live user and device state that AnalyticsClient reads on every dispatch for opt-out, distinct
 * id, baseline properties and the session token.
 */
namespace Scry.Core.Analytics
{
    public interface IAnalyticsContext
    {
        string DeviceId { get; }
        bool IsRegistered { get; }
        bool OptedOut { get; }
        string BravelyAccountId { get; }
        string? AppSessionToken { get; }
        bool IsPro { get; }
        bool IsAuthenticated { get; }
        string Role { get; }
    }
}
