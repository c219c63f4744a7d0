/*
 * Keeps a rolling window of redacted log entries, either as one lazily created process-wide
 * instance or as a separate instance with its own capacity and clock. Add builds and redacts the
 * entry outside the lock, then enqueues it and trims the oldest entries under the lock. Both
 * snapshot methods copy the queue under that same lock, so callers get an array that later Adds
 * cannot change.
 */
using System.Globalization;

namespace Scry.Core.Diagnostics;

/// <summary>
/// Process-wide rolling log buffer capped at <see cref="Capacity"/> entries.
/// Mirrors the Android diagnostics buffer (N=200).
/// </summary>
public sealed class DiagnosticLogBuffer
{
    public const int Capacity = 200;

    private static readonly Lazy<DiagnosticLogBuffer> Lazy = new(() => new DiagnosticLogBuffer());

    public static DiagnosticLogBuffer Shared => Lazy.Value;

    private readonly object sync = new();
    private readonly Queue<DiagnosticLogEntry> entries = new();
    private readonly int capacity;
    private readonly Func<DateTimeOffset> now;

    public DiagnosticLogBuffer(int capacity = Capacity, Func<DateTimeOffset>? now = null)
    {
        // A capacity of zero or less becomes 1, so the trim loop always keeps the newest entry.
        this.capacity = Math.Max(1, capacity);
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public void Add(string level, string category, string msg, Exception? exception = null)
    {
        // The invariant culture keeps the millisecond UTC timestamp format the same under any
        // locale.
        var entry = new DiagnosticLogEntry(
            now().UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            level,
            category,
            LogRedaction.Redact(msg),
            exception?.GetType().Name,
            exception is null ? null : LogRedaction.Redact(exception.Message));

        lock (sync)
        {
            entries.Enqueue(entry);
            // With capacity 200, the 201st Add dequeues the single oldest entry.
            while (entries.Count > capacity)
            {
                entries.Dequeue();
            }
        }
    }

    public IReadOnlyList<DiagnosticLogEntry> Snapshot()
    {
        lock (sync)
        {
            return entries.ToArray();
        }
    }

    /// <summary>
    /// Returns the newest <paramref name="max"/> entries in oldest-to-newest order (matches Android tail slice).
    /// </summary>
    public IReadOnlyList<DiagnosticLogEntry> SnapshotNewest(int max)
    {
        // Zero or negative max returns an empty array without taking the lock.
        if (max <= 0)
        {
            return Array.Empty<DiagnosticLogEntry>();
        }

        lock (sync)
        {
            // For example, with 200 entries and max 50, Skip(150) returns the last 50 entries,
            // oldest first.
            return entries.Count <= max
                ? entries.ToArray()
                : entries.Skip(entries.Count - max).ToArray();
        }
    }
}
