namespace Scry.Core.Diagnostics;

/// <summary>
/// One ring-buffer entry for diagnostic bundles (matches Android DiagLogEntry wire shape).
/// </summary>
public sealed record DiagnosticLogEntry(string Ts, string Level, string Category, string Msg, string? ExceptionType = null, string? ExceptionMessage = null);
