using System.Text.Json;
using Scry.Core.Diagnostics;

namespace ScryLinuxHost.Services;

/// <summary>
/// Records a failure (session death, crash) into the shared diagnostic ring buffer, so the next
/// diagnostic upload carries it.
/// </summary>
public static class DiagnosticFailureLog
{
    public static void Record(string category, IReadOnlyDictionary<string, object?> fields, Exception? exception = null)
    {
        var text = "failure " + JsonSerializer.Serialize(fields.Where(f => f.Value is not null).ToDictionary(f => f.Key, f => f.Value!.ToString()));
        DiagnosticLogBuffer.Shared.Add("error", category, text, exception);
    }
}
