namespace Scry.Views;

public abstract record JoinTarget
{
    /// <summary>A support session link: its session id and code.</summary>
    public sealed record SupportSession(string SessionId, string Code) : JoinTarget;

    /// <summary>A bare control pairing code.</summary>
    public sealed record PairingCode(string Code) : JoinTarget;
}

/// <summary>
/// Reads something a person typed as "join this device": a support link, a bare support code, or a
/// bare pairing code.
///
/// It wraps the shell's <see cref="Scry.Shell.JoinInputParser"/> and re-expresses what it returns as
/// <see cref="JoinTarget"/>.
/// </summary>
public static class JoinCodeParser
{
    /// <summary>Parse any accepted join input into a target, or null when it is unusable.</summary>
    public static JoinTarget? Parse(string? input)
    {
        // Anything the shell parser returns other than a session link or a code yields null.
        var parsed = Shell.JoinInputParser.Parse(input);
        return parsed switch
        {
            Shell.JoinInput.SessionLink link => new JoinTarget.SupportSession(link.SessionId, link.Value),
            Shell.JoinInput.Code code => new JoinTarget.PairingCode(Shell.JoinInputParser.FormatCode(code.Value)),
            _ => null,
        };
    }

    /// <summary>
    /// A normalised <c>XXXX-XXXX</c> device pairing code, or null when <paramref name="input"/> is not
    /// an 8-hex-digit code once separators are dropped. Tolerant, so a pasted code with spaces still
    /// registers.
    /// </summary>
    public static string? NormalizePairingCode(string? input)
    {
        if (string.IsNullOrEmpty(input)) return null;

        // Any character other than a digit, hex letter, dash or space makes the input unusable.
        foreach (var ch in input)
        {
            var digit = char.IsDigit(ch);
            var upperHex = ch >= 'A' && ch <= 'F';
            var lowerHex = ch >= 'a' && ch <= 'f';
            if (!digit && !upperHex && !lowerHex && ch != '-' && ch != ' ') return null;
        }

        // Upper-casing first lets IsHexDigit check only A to F; dashes and spaces drop out, e.g. "
        // ab12 cd34" gives "AB12CD34".
        var hex = new string(input.ToUpperInvariant().Where(IsHexDigit).ToArray());
        // Exactly eight digits; seven or nine are rejected rather than cut or padded.
        if (hex.Length != 8) return null;
        // "AB12CD34" becomes "AB12-CD34".
        return hex[..4] + "-" + hex[4..];
    }

    private static bool IsHexDigit(char ch)
    {
        var asciiDigit = ch >= '0' && ch <= '9';
        var upperHex = ch >= 'A' && ch <= 'F';
        return asciiDigit || upperHex;
    }

    /// <summary>
    /// The <c>XXXX-XXXX</c> device pairing code derived from a device id – its first eight hex
    /// digits. Null when the id is unusable.
    /// </summary>
    public static string? PairingCodeForDevice(string? deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return null;

        // Non-hex characters such as dashes are dropped, so a hyphenated id still yields its
        // leading digits.
        var hex = new string(deviceId.ToUpperInvariant().Where(IsHexDigit).ToArray());
        // Longer ids are accepted and only the first eight digits used; fewer than eight gives
        // null.
        if (hex.Length < 8) return null;
        return hex[..4] + "-" + hex[4..8];
    }
}
