using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Scry.Core.Diagnostics;

/// <summary>
/// Per-terminate-reason throttle policy for uploads.
/// At most one upload per (reason) per <see cref="Window"/>. A repeated upload inside the
/// window is suppressed by callers.
///
/// Storage: read/write is delegated to wrapper delegates so production code at
/// the device-identity location persists across host restarts, and tests
/// inject an in-memory store. Serialized access via an internal lock so
/// concurrent host loggers share one window without races.
/// </summary>
public sealed class DiagnosticThrottle
{
    public static readonly TimeSpan Window = TimeSpan.FromHours(1);

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly Func<string> filePath;
    private readonly Action<string, string> writeFile;
    private readonly Func<string, string?> readFile;
    private readonly Func<DateTimeOffset> now;
    private Dictionary<string, long>? cache;
    private readonly object sync = new();

    /// <summary>Production: persist to device-identity-location file via secure write.</summary>
    public DiagnosticThrottle(
        Func<string> filePath,
        Action<string, string> secureWrite,
        Func<string, string?> read,
        Func<DateTimeOffset>? now = null)
    {
        this.filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
        this.writeFile = secureWrite ?? throw new ArgumentNullException(nameof(secureWrite));
        this.readFile = read ?? throw new ArgumentNullException(nameof(read));
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <returns>True iff an upload for <paramref name="terminateReason"/> should proceed
    /// (no prior upload in the last <see cref="Window"/>).</returns>
    public bool ShouldUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            // A reason with no recorded upload is always allowed. Keys are compared by exact
            // ordinal text.
            if (!map.TryGetValue(terminateReason, out long last))
            {
                return true;
            }

            TimeSpan elapsed = now() - DateTimeOffset.FromUnixTimeSeconds(last);
            // A negative elapsed time means the clock moved back before the stored time, and the
            // upload is allowed rather than blocked. At exactly one hour the upload is allowed.
            return elapsed < TimeSpan.Zero || elapsed >= Window;
        }
    }

    /// <summary>Mark a successful upload so subsequent in-window requests are suppressed.</summary>
    public void RecordUpload(string terminateReason)
    {
        lock (sync)
        {
            var map = Load();
            // Stored as whole Unix seconds, so the window is measured to within one second.
            map[terminateReason] = now().ToUnixTimeSeconds();
            Persist(map);
        }
    }

    private Dictionary<string, long> Load()
    {
        // The file is read once per instance. Later changes by other processes are not seen until
        // the host restarts.
        if (cache is not null)
        {
            return cache;
        }

        string path = filePath();
        string? raw = readFile(path);
        if (string.IsNullOrWhiteSpace(raw))
        {
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
            return cache;
        }

        try
        {
            // A file that is unreadable or corrupt JSON resets to an empty map, which allows all
            // uploads. A map read from JSON uses the default comparer rather than the explicit
            // ordinal one.
            cache = JsonSerializer.Deserialize<Dictionary<string, long>>(raw, JsonOptions) ?? new Dictionary<string, long>(StringComparer.Ordinal);
        }
        catch
        {
            cache = new Dictionary<string, long>(StringComparer.Ordinal);
        }

        return cache;
    }

    private void Persist(Dictionary<string, long> map)
    {
        // The cache is updated before the write, so suppression holds in this process even if
        // persisting fails.
        cache = map;
        try
        {
            string path = filePath();
            writeFile(path, JsonSerializer.Serialize(map, JsonOptions));
        }
        catch
        {
            // Best-effort persistence: a failed write just resets suppression on the
            // next process start. We never crash the host on a failed write.
        }
    }
}
