namespace ScryLinuxHost.Services;

/// <summary>
/// The crumb buffer under the name the Linux client's files use (<c>ScryLinuxHost.Services.DiagnosticLogBuffer.Shared</c>):
/// the process-wide <see cref="Scry.Shared.Logging.DiagnosticLogBuffer"/>.
/// </summary>
public static class DiagnosticLogBuffer
{
    public static Scry.Shared.Logging.DiagnosticLogBuffer Shared => Scry.Shared.Logging.DiagnosticLogBuffer.Shared;
}
