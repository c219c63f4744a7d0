using Microsoft.Extensions.Logging;
using Scry.Shared.IO;

namespace Scry.Shared.Logging;

/// <summary>
/// Writes log lines to <c>&lt;directory&gt;/&lt;appSlug&gt;-yyyyMMdd.log</c>, one line per entry with a UTC
/// timestamp, level, category and message (plus the exception). Used by the Windows client and the
/// Windows host agent beside the console logger.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly TrustedDirectory _directory;
    private readonly string _appSlug;
    private readonly IReadOnlyDictionary<string, LogLevel> _categoryMinimums;
    private readonly object _sync = new();
    private StreamWriter? _writer;
    private string? _day;
    private volatile LogLevel _minLevel;

    public FileLoggerProvider(
        TrustedDirectory directory,
        string appSlug,
        LogLevel minLevel,
        IReadOnlyDictionary<string, LogLevel>? categoryMinimums = null)
    {
        _directory = directory;
        _appSlug = appSlug;
        _minLevel = minLevel;
        _categoryMinimums = categoryMinimums ?? new Dictionary<string, LogLevel>();
    }

    /// <summary>Changes the level below which entries are dropped (the settings' debug-logging switch).</summary>
    public void SetMinLevel(LogLevel level) => _minLevel = level;

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    /// <summary>A category minimum (longest matching prefix) may let lower levels through for that category.</summary>
    private bool IsEnabled(string category, LogLevel level)
    {
        if (level == LogLevel.None) return false;
        var min = _minLevel;
        int best = -1;
        foreach (var (prefix, categoryMin) in _categoryMinimums)
        {
            if (category.StartsWith(prefix, StringComparison.Ordinal) && prefix.Length > best)
            {
                best = prefix.Length;
                min = categoryMin < min ? categoryMin : min;
            }
        }
        return level >= min;
    }

    private void Write(string category, LogLevel level, string message, Exception? ex)
    {
        var now = DateTime.UtcNow;
        var line = $"{now:yyyy-MM-dd HH:mm:ss.fff}Z [{level}] {category}: {message}";
        if (ex is not null) line += Environment.NewLine + ex;
        lock (_sync)
        {
            try
            {
                // A new file each UTC day; a write failure never reaches the caller.
                var day = now.ToString("yyyyMMdd");
                if (_writer is null || _day != day)
                {
                    _writer?.Dispose();
                    _directory.EnsureCreated();
                    _writer = new StreamWriter(Path.Combine(_directory.FullPath, $"{_appSlug}-{day}.log"), append: true) { AutoFlush = true };
                    _day = day;
                }
                _writer.WriteLine(line);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => owner.IsEnabled(category, logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            owner.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
