namespace ScryClient.Tests;

public class SessionLifecycleTests
{
    private static (LifecycleState State, IReadOnlyList<LifecycleEffect> Effects) Step(LifecycleState s, LifecycleEvent e, double now)
        => SessionLifecycle.Step(s, e, now);

    private static LifecycleState Connected(SessionKind kind)
    {
        var s = Step(LifecycleState.Initial, new ConnectRequested(kind, true, true), 0).State;
        s = Step(s, new SessionCreated(s.ConnectionId, "sess-1"), 0).State;
        return Step(s, new IceConnected(s.ConnectionId, false, 0), 1).State;
    }

    [Fact]
    public void IceUpConnectsAndReportsSessionStarted()
    {
        var s = Step(LifecycleState.Initial, new ConnectRequested(SessionKind.Unattended, true, true), 0).State;
        Assert.Equal(LifecyclePhase.Connecting, s.Phase);
        var (after, fx) = Step(s, new IceConnected(s.ConnectionId, false, 0), 1);
        Assert.Equal(LifecyclePhase.Connected, after.Phase);
        Assert.True(after.SendsInput);
        Assert.Contains(fx, e => e is Track { Name: "session_started" });
    }

    [Fact]
    public void ConnectingPastThirtySecondsFailsWithTimeout()
    {
        var s = Step(LifecycleState.Initial, new ConnectRequested(SessionKind.Unattended, true, true), 0).State;
        Assert.Equal(LifecyclePhase.Connecting, Step(s, new Tick(0), 29).State.Phase);
        var (after, fx) = Step(s, new Tick(0), 30);
        Assert.Equal(LifecyclePhase.Failed, after.Phase);
        Assert.Equal(FailureKey.Timeout, after.Failure.Key);
        Assert.Contains(fx, e => e is Track { Name: "session_failed" });
        Assert.Contains(fx, e => e is Teardown);
    }

    [Fact]
    public void UnattendedSignalLossRebuildsAfterBackoffButSupportFails()
    {
        var unattended = Connected(SessionKind.Unattended);
        var (rebuilding, _) = Step(unattended, new SignalClosed(unattended.ConnectionId), 5);
        Assert.Equal(LifecyclePhase.Rebuilding, rebuilding.Phase);
        var (attempt, fx) = Step(rebuilding, new Tick(0), 6);
        Assert.Contains(fx, e => e is Rebuild);
        Assert.Equal(unattended.ConnectionId + 1, attempt.ConnectionId);

        var support = Connected(SessionKind.Support);
        var failed = Step(support, new SignalClosed(support.ConnectionId), 5).State;
        Assert.Equal(LifecyclePhase.Failed, failed.Phase);
        Assert.Equal(FailureKey.Lost, failed.Failure.Key);
    }

    [Fact]
    public void ThirdHostDepartureWithinTwelveSecondsEndsAsContested()
    {
        var s = Connected(SessionKind.Unattended);
        s = Step(s, new HostLeft(s.ConnectionId), 10).State;
        s = Step(s, new HostLeft(s.ConnectionId), 15).State;
        var ended = Step(s, new HostLeft(s.ConnectionId), 21).State;
        Assert.Equal(LifecyclePhase.Failed, ended.Phase);
        Assert.Equal(FailureKey.EndContested, ended.Failure.Key);
        Assert.True(ended.Latched);
    }

    [Fact]
    public void EventsFromAnOlderConnectionAreIgnored()
    {
        var s = Connected(SessionKind.Unattended);
        var after = Step(s, new HostLeft(s.ConnectionId - 1), 5).State;
        Assert.Same(s, after);
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(3, 8)]
    [InlineData(9, 15)]
    public void BackoffFollowsTheTable(int attempts, double seconds)
        => Assert.Equal(seconds, SessionLifecycle.BackoffSeconds(attempts));
}
