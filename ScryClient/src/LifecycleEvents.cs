namespace Scry.Client;

// Why a session ended or failed: the key, its tone, the reason code, and an
// optional text of its own.
internal sealed record SessionFailure(FailureKey Key, FailureTone Tone, string Reason, string? Text = null)
{
	/// <summary>No failure: the value a state holds until something fails.</summary>
	public static readonly SessionFailure None = new(FailureKey.None, FailureTone.Failed, "none");

	public static SessionFailure Of(FailureKey key) => key switch
	{
		FailureKey.EndHost => new SessionFailure(key, FailureTone.Ended, "host_ended"),
		FailureKey.EndDisplaced => new SessionFailure(key, FailureTone.Ended, "displaced"),
		FailureKey.EndReplaced => new SessionFailure(key, FailureTone.Ended, "replaced"),
		FailureKey.EndContested => new SessionFailure(key, FailureTone.Ended, "replaced"),
		FailureKey.Lost => new SessionFailure(key, FailureTone.Failed, "connection_lost"),
		FailureKey.HostLeft => new SessionFailure(key, FailureTone.Failed, "host_left"),
		FailureKey.Timeout => new SessionFailure(key, FailureTone.Failed, "timeout"),
		FailureKey.NoVideo => new SessionFailure(key, FailureTone.Failed, "no_video"),
		FailureKey.Signal => new SessionFailure(key, FailureTone.Failed, "setup_failed"),
		FailureKey.Setup => new SessionFailure(key, FailureTone.Failed, "setup_failed"),
		FailureKey.Unreachable => new SessionFailure(key, FailureTone.Failed, "unreachable"),
		FailureKey.SignIn => new SessionFailure(key, FailureTone.Failed, "signed_out"),
		FailureKey.SignInJoin => new SessionFailure(key, FailureTone.Failed, "signed_out"),
		FailureKey.Expired => new SessionFailure(key, FailureTone.Failed, "signed_out"),
		FailureKey.Gone => new SessionFailure(key, FailureTone.Failed, "not_found"),
		FailureKey.Plan => new SessionFailure(key, FailureTone.Failed, "plan_required"),
		FailureKey.Forbidden => new SessionFailure(key, FailureTone.Failed, "forbidden"),
		FailureKey.HostPlan => new SessionFailure(key, FailureTone.Failed, "host_pro_required"),
		FailureKey.HostCapture => new SessionFailure(key, FailureTone.Failed, "host_capture_failed"),
		_ => new SessionFailure(FailureKey.Generic, FailureTone.Failed, "error")
	};

	/// <summary>
	/// This is the only factory that sets Text. The reason comes from the caller and is not checked
	/// against the fixed codes.
	/// </summary>
	public static SessionFailure Custom(string text, string reason) =>
		new SessionFailure(FailureKey.Custom, FailureTone.Failed, reason, text);

	// A session that could not be created, mapped onto the failure it shows.
	public static SessionFailure ForCreate(CreateFailure failure, SessionKind kind) => failure switch
	{
		CreateFailure.NoToken => Of(kind == SessionKind.Support ? FailureKey.SignInJoin : FailureKey.SignIn),
		CreateFailure.Unauthorized => Of(FailureKey.Expired),
		CreateFailure.PlanRequired => Of(FailureKey.Plan),
		CreateFailure.Forbidden => Of(FailureKey.Forbidden),
		CreateFailure.NotFound => Of(FailureKey.Gone),
		CreateFailure.Unreachable => Of(FailureKey.Unreachable),
		_ => Of(FailureKey.Generic)
	};
}

/// <summary>
/// This is the base of the events the lifecycle consumes. It carries no data of its own.
/// </summary>
internal abstract record LifecycleEvent;

// Try to start: anything may supersede an in-flight attempt.
internal sealed record ConnectRequested(SessionKind Kind, bool CanDecodeH264, bool CanDecodeVp8)
	: LifecycleEvent;
