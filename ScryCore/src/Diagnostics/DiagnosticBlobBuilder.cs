using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace Scry.Core.Diagnostics;

/// <summary>
/// Pure, reusable, zipped, logs-only ring-buffer diagnostic blob (FR2/FR17/FR64). The zip
/// holds a single <c>diagnostic.json</c> document (schema_version 1, captured_at, log_buffer,
/// stats.app + stats.extra).
/// </summary>
public static class DiagnosticBlobBuilder
{
    /// <summary>Cap on the COMPLETE in-memory zip, 5 MiB.</summary>
    public const long MaxZipBytes = 5_242_880;

    /// <summary>Single entry name inside the zip.</summary>
    private const string EntryName = "diagnostic.json";

    /// <summary>
    /// Builds the complete zip blob for the on-demand / automatic-export ring-buffer upload.
    /// Trims the oldest <see cref="DiagnosticLogEntry"/>s (10% per pass) until the
    /// finished zip fits <paramref name="maxZipBytes"/> — the runtime trim that bounds the
    /// upload. UTF-8 throughout.
    /// </summary>
    /// <param name="logEntries">The log entries to send, oldest first.</param>
    /// <param name="clientKind">Logical client kind, written as <c>stats.app.platform</c>.</param>
    /// <param name="clientVersion">SCRY app version.</param>
    /// <param name="sessionId">Diagnostic session id.</param>
    /// <param name="stats">Shared host snapshot to flatten via <see cref="DiagnosticExtra"/>.</param>
    /// <param name="capturedAt">UTC wall-clock stamped on the blob.</param>
    public static byte[] BuildRingBufferBlob(
        IReadOnlyList<DiagnosticLogEntry> logEntries,
        string clientKind,
        string clientVersion,
        string sessionId,
        DiagnosticHostStats stats,
        DateTimeOffset capturedAt,
        long maxZipBytes = MaxZipBytes)
    {
        // Start sending all `logEntries.Count` lines; trim 10% of the current count per
        // pass (at least 1) until the zip fits under the cap or no lines are left.
        var count = logEntries.Count;
        while (true)
        {
            // The full list is passed as-is on the first pass; slices are copied only once
            // trimming starts.
            var json = SerializeDiagnosticJson(count >= logEntries.Count ? logEntries : NewestSlice(logEntries, count), clientKind, clientVersion, sessionId, stats, capturedAt);
            var zipped = ZipSingleEntry(EntryName, json);
            // count == 0 returns the logs-empty zip even if still over the cap, so the loop always
            // ends.
            if (zipped.Length <= maxZipBytes || count == 0)
            {
                return zipped;
            }

            // 10% of the current count, at least 1; e.g. 1000 → 900 → 810 → 729; below 20 it drops
            // by 1 each pass.
            var trimBy = Math.Max(1, count / 10);
            count = Math.Max(0, count - trimBy);
        }
    }

    /// <summary>
    /// The blob's UNZIPPED JSON document — exposed on its own (not just buried inside
    /// <see cref="BuildRingBufferBlob"/>'s zipped bytes). Same UTF-8, non-indented JSON the
    /// zip entry itself carries.
    /// </summary>
    public static string SerializeDiagnosticJson(
        IReadOnlyList<DiagnosticLogEntry> logEntries,
        string clientKind,
        string clientVersion,
        string sessionId,
        DiagnosticHostStats stats,
        DateTimeOffset capturedAt) =>
        JsonSerializer.Serialize(
            new Dictionary<string, object>
            {
                ["schema_version"] = 1,
                ["captured_at"] = capturedAt.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
                ["log_buffer"] = logEntries.Select(e =>
                {
                    var line = new Dictionary<string, object>
                    {
                        ["ts"] = e.Ts,
                        ["level"] = e.Level,
                        ["category"] = e.Category,
                        ["msg"] = e.Msg,
                    };
                    // Exception fields are omitted entirely when null or empty, not written as
                    // empty strings.
                    if (!string.IsNullOrEmpty(e.ExceptionType))
                    {
                        line["exception_type"] = e.ExceptionType;
                    }
                    if (!string.IsNullOrEmpty(e.ExceptionMessage))
                    {
                        line["exception_message"] = e.ExceptionMessage;
                    }
                    return line;
                }).ToList(),
                ["stats"] = new Dictionary<string, object>
                {
                    ["app"] = new Dictionary<string, object>
                    {
                        ["version"] = clientVersion,
                        ["platform"] = clientKind,
                        ["session_id"] = sessionId,
                    },
                    ["extra"] = DiagnosticExtra.Build(stats),
                },
            },
            JsonOptions);

    /// <summary>
    /// Packs <paramref name="content"/> as the single compressed file named
    /// <paramref name="entryName"/> inside a fresh zip archive, returned as bytes. UTF-8
    /// throughout, <see cref="CompressionLevel.Optimal"/>.
    /// </summary>
    public static byte[] ZipSingleEntry(string entryName, string content)
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the stream usable after the archive is disposed; disposing it first
        // writes the central directory, so ToArray must follow the block.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
            using var es = entry.Open();
            // Encoded without a byte-order mark.
            var bytes = System.Text.Encoding.UTF8.GetBytes(content);
            es.Write(bytes, 0, bytes.Length);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Returns <paramref name="entries"/>' last <paramref name="max"/> entries (newest-last) as a
    /// fresh list — kept out-of-place rather than mutating the caller's snapshot list.
    /// </summary>
    private static IReadOnlyList<DiagnosticLogEntry> NewestSlice(IReadOnlyList<DiagnosticLogEntry> entries, int max)
    {
        if (max <= 0)
        {
            return Array.Empty<DiagnosticLogEntry>();
        }
        if (entries.Count <= max)
        {
            return entries;
        }
        // Keeps the newest entries, since input is oldest first.
        return entries.Skip(entries.Count - max).ToList();
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
}
