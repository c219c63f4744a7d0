using CoreBuffer = Scry.Core.Diagnostics.DiagnosticLogBuffer;

namespace Scry.Shared.Logging;

/// <summary>
/// The app's crumb trail: short leveled notes that land in the process-wide diagnostic buffer
/// (<see cref="Scry.Core.Diagnostics.DiagnosticLogBuffer.Shared"/>) a diagnostic report carries.
/// Warn and error notes are also handed to <see cref="FirehoseBridge"/> when one is set.
/// </summary>
public sealed class DiagnosticLogBuffer
{
    private static readonly string[] Levels = ["debug", "info", "warn", "error"];
    private static volatile int _minLevel = 1;

    public static DiagnosticLogBuffer Shared { get; } = new();

    /// <summary>Receives each warn/error note as (level, category, message, exception).</summary>
    public static Action<string, string, string, Exception?>? FirehoseBridge { get; set; }

    /// <summary>Notes below this level ("debug", "info", "warn", "error") are dropped.</summary>
    public static void SetMinLevel(string level)
    {
        var index = Array.IndexOf(Levels, level);
        _minLevel = index < 0 ? 1 : index;
    }

    /// <summary>Notes are written synchronously, so nothing is pending when the process goes down.</summary>
    public static void FlushSync()
    {
    }

    public void Add(string level, string category, string msg, Exception? exception = null)
    {
        if (Array.IndexOf(Levels, level) is var index && index >= 0 && index < _minLevel)
        {
            return;
        }

        CoreBuffer.Shared.Add(level, category, msg, exception);
        if (level is "warn" or "error")
        {
            try { FirehoseBridge?.Invoke(level, category, msg, exception); }
            catch { /* A bridge failure never stops the app's own logging. */ }
        }
    }

    public void Info(string category, string msg, Exception? exception = null) => Add("info", category, msg, exception);

    public void Warn(string category, string msg, Exception? exception = null) => Add("warn", category, msg, exception);

    public void Error(string category, string msg, Exception? exception = null) => Add("error", category, msg, exception);
}

/// <summary>The app's log redaction: the same rules the diagnostic buffer applies (<see cref="Scry.Core.Diagnostics.LogRedaction"/>).</summary>
public static class LogRedaction
{
    public static string Redact(string? value) => Scry.Core.Diagnostics.LogRedaction.Redact(value);
}
