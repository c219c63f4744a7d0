using System;

namespace Scry.Client;

/// <summary>
/// A non-success answer from the relay lane, carrying its HTTP status so the caller can tell
/// an expired sign-in apart from a supplier that is briefly down.
/// </summary>
public sealed class RelayStatusException(int status, string body)
    : InvalidOperationException($"relay {status}: {body}")
{
    /// <summary>
    /// Read by callers to single out 401 for one sign-in refresh; other statuses are reported by
    /// number.
    /// </summary>
    public int Status { get; } = status;
}
