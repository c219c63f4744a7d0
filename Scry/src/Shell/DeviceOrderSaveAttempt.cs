using System.Collections.Generic;

namespace Scry.Shell;

/// <summary>The answer to one order save: the HTTP status (0 for no answer) and the order the account returned.</summary>
public readonly record struct DeviceOrderSaveAttempt(int StatusCode, IReadOnlyList<string> Order)
{
    /// <summary>A send that produced no answer at all.</summary>
    public static DeviceOrderSaveAttempt NoAnswer => new(0, null);

    /// <summary>Whether the status is a 2xx.</summary>
    public bool Succeeded => StatusCode is >= 200 and < 300;
}
