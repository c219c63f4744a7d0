using Microsoft.Extensions.Logging;
using SIPSorcery;
using Scry.Shared.Net;

namespace Scry.Host.Relay;

/// <summary>
/// Routes SIPSorcery's internal warnings and errors into the host's ILogger pipeline,
/// passing them through the stalled-input detector on the way.
/// </summary>
public static class SipSorceryLogBridge
{
    /// <summary>
    /// Volatile so a sink set by Install becomes visible to SIPSorcery threads already logging
    /// through the Detector.
    /// </summary>
    private static volatile Action<string, string, Exception?>? s_sink;

    /// <summary>Installs the sink for SIPSorcery warnings and errors.</summary>
    public static void Install(ILoggerFactory loggerFactory)
    {
        var log = loggerFactory.CreateLogger("SIPSorcery");
        // Until Install runs, s_sink is null and the Detector's messages are dropped by the
        // null-conditional call.
        s_sink =
            (level, message, exception) =>
            {
                if (level == "error")
                {
                    log.LogError(exception, "{Message}", message);
                }
                else
                {
                    log.LogWarning(exception, "{Message}", message);
                }
            };
        // Installed after s_sink is assigned, so warnings SIPSorcery raises straight away already
        // reach the host log.
        LogFactory.Set(new BridgeLoggerFactory());
        log.LogInformation("WebRTC transport warnings are now routed to the host log (stalled-input detector armed)");
    }

    /// <summary>The detector fed by every SIPSorcery warning and error.</summary>
    public static SctpInputWedgeDetector Detector { get; } = new(null, (level, message, exception) => s_sink?.Invoke(level, message, exception));

    /// <summary>
    /// ILoggerFactory installed into SIPSorcery. Every category gets the same stateless
    /// logger, whose BeginScope does not allocate and whose IsEnabled rejects Debug/Trace/
    /// Information before any message string is formatted.
    /// </summary>
    private sealed class BridgeLoggerFactory : ILoggerFactory
    {
        public void AddProvider(ILoggerProvider provider)
        {
        }

        public ILogger CreateLogger(string categoryName) => BridgeLogger.Instance;

        public void Dispose()
        {
        }
    }

    private sealed class BridgeLogger : ILogger
    {
        /// <summary>Stateless, so one instance serves every category and the shared BeginScope disposable covers every one.</summary>
        public static readonly BridgeLogger Instance = new();

        public IDisposable BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

        /// <summary>
        /// Only Warning and above pass; SIPSorcery's Debug, Trace and Information output is
        /// discarded here.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // A logging failure must never propagate into a WebRTC/SCTP receive thread.
            var level = logLevel >= LogLevel.Error ? "error" : "warn";
            try
            {
                // The detector sees every message first and forwards it to s_sink, so stall
                // detection works even before a logger is installed.
                Detector.Emit(level, formatter(state, exception), exception);
            }
            catch
            {
            }
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();

            public void Dispose()
            {
            }
        }
    }
}
