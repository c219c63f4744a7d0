namespace Scry.Core.Entitlement;

/// <summary>
/// Runs work inline on the caller's own thread — the default <see cref="IEntitlementDispatcher"/>
/// when none is injected, suited to tests and headless callers that have no UI thread to honor.
/// </summary>
public sealed class InlineEntitlementDispatcher : IEntitlementDispatcher
{
    public static InlineEntitlementDispatcher Instance { get; } = new();

    public void Post(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        // Runs synchronously, so handler exceptions reach the caller of Post.
        work();
    }
}
