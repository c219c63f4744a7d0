/*
 * Routes uncaught AppDomain exceptions and unobserved task faults into the diagnostic log buffer
 * and the failure log. InstallProcessWide registers the handlers. Capture writes each failure to
 * both sinks, each inside its own swallowing try, so neither sink can throw out of an exception
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ScryLinuxHost.Services;

namespace Scry;

internal static class CrashHandlers
{
    private static int _processInstalled;
    private const string Category = "crash";

    public static void InstallProcessWide()
    {
        // Exchange returns the previous flag value, so only the first call gets 0 and adds
        // handlers; later or concurrent calls return without registering duplicates.
        if (Interlocked.Exchange(ref _processInstalled, 1) != 0)
        {
            return;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Capture("appdomain", e.ExceptionObject as Exception, e.IsTerminating);
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            if (IsBenignCancellation(e.Exception))
            {
                try
                {
                    DiagnosticLogBuffer.Shared.Add(
                        "info",
                        Category,
                        "a background task was cancelled during teardown (benign).",
                        null);
                }
                catch
                {
                }
            }
            else
            {
                Capture("unobserved-task", e.Exception, false);
            }

            // Runs for both branches, so every unobserved task exception is marked as observed
            // after it is logged.
            e.SetObserved();
        };
    }

    private static bool IsBenignCancellation(AggregateException? ex)
    {
        if (ex is null)
        {
            return false;
        }

        // Flatten unwraps nested aggregates so only leaf exceptions are tested; one
        // TaskCanceledException counts as benign because it derives from
        // OperationCanceledException.
        var inner = ex.Flatten().InnerExceptions;
        // Without this guard an empty list would pass All and be counted as a benign cancellation.
        if (inner.Count > 0)
        {
            return inner.All(e => e is OperationCanceledException);
        }

        return false;
    }

    public static void InstallDispatcher()
    {
    }

    private static void Capture(string source, Exception? ex, bool terminating)
    {
        try
        {
            DiagnosticLogBuffer.Shared.Add(
                "error",
                Category,
                $"uncaught exception ({source}, terminating={terminating})",
                ex);
        }
        catch
        {
        }

        // A separate try keeps a failed buffer write from skipping the failure log.
        try
        {
            DiagnosticFailureLog.Record(
                Category,
                new Dictionary<string, object?>
                {
                    ["reason"] = "uncaught_exception",
                    ["source"] = source,
                    ["terminating"] = terminating,
                    ["exception_type"] = ex?.GetType().FullName,
                    ["message"] = ex?.Message,
                    ["stack"] = ex?.StackTrace,
                },
                null);
        }
        catch
        {
        }
    }
}
