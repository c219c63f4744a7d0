using System;
using System.Threading.Tasks;
using BravelyAccountGtk;
using Gdk;
using Scry.Core.Platform;
using ScryLinuxHost.Services;
using ScryLinuxHost.Utilities;

namespace Scry.Services;

/// <summary>
/// The host UI process's own clipboard access through GDK's default display.
/// </summary>
public sealed class GdkClipboardService : IClipboardService
{
  /// <summary>Bounded wait for a GDK clipboard answer.</summary>
  private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(2);

  /// <summary>
  /// Thread that constructed the service; reads from this thread return null instead of blocking.
  /// </summary>
  private readonly int _uiThreadId;

  private GdkClipboardService(int uiThreadId)
  {
    _uiThreadId = uiThreadId;
  }

  /// <summary>Null when no display can be reached, or when the configured capture display differs
  /// from the app's own display.</summary>
  public static GdkClipboardService? TryCreate(RuntimeConfig config)
  {
    try
    {
      if (Display.GetDefault() == null)
      {
        return null;
      }

      string? captureDisplay = config.CaptureDisplay;
      if (!string.IsNullOrWhiteSpace(captureDisplay)
          && !string.Equals(captureDisplay, Environment.GetEnvironmentVariable("DISPLAY"), StringComparison.Ordinal))
      {
        // The clipboard would live on a display the host does not capture.
        DiagnosticLogBuffer.Shared.Add(
          "info",
          "clipboard",
          "in-process clipboard skipped: capture display differs from the app's own display");
        return null;
      }

      // Created on the calling thread, so TryCreate is expected to run on the UI thread for the
      // read guard to work.
      return new GdkClipboardService(Environment.CurrentManagedThreadId);
    }
    catch
    {
      return null;
    }
  }

  public bool IsAvailable => true;

  public string? TryReadText()
  {
    if (Environment.CurrentManagedThreadId == _uiThreadId)
    {
      // Waiting here for a read posted to the UI thread would deadlock.
      return null;
    }

    // Continuations run asynchronously so completing on the UI thread does not resume the blocked
    // caller inline there.
    var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
    UiDispatcher.Post(() => ReadOnUiThreadAsync(tcs));
    try
    {
      // Blocks the caller for at most two seconds; a late answer still lands on the task but is
      // discarded.
      if (!tcs.Task.Wait(ReadTimeout))
      {
        DiagnosticLogBuffer.Shared.Add("debug", "clipboard", "in-process read timed out");
        return null;
      }

      return tcs.Task.Result;
    }
    catch
    {
      return null;
    }
  }

  private static async Task ReadOnUiThreadAsync(TaskCompletionSource<string?> tcs)
  {
    try
    {
      Clipboard? clipboard = Display.GetDefault()?.GetClipboard();
      if (clipboard == null)
      {
        tcs.TrySetResult(null);
        return;
      }

      string? text = await clipboard.ReadTextAsync();
      DiagnosticLogBuffer.Shared.Add("debug", "clipboard", $"in-process read ok: outLen={text?.Length ?? 0}");
      // An empty clipboard is reported as null, same as no clipboard or a failure.
      tcs.TrySetResult(string.IsNullOrEmpty(text) ? null : text);
    }
    catch (Exception e)
    {
      DiagnosticLogBuffer.Shared.Add("debug", "clipboard", $"in-process read threw: {e.GetType().Name}");
      // TrySetResult, not SetResult: the caller may already have given up, and the task must
      // complete exactly once.
      tcs.TrySetResult(null);
    }
  }

  /// <summary>Fire-and-forget text write, done on the UI thread.</summary>
  public void WriteText(string text)
  {
    // Returns before the write happens; failures are only logged, never surfaced to the caller.
    UiDispatcher.Post(() =>
    {
      try
      {
        Clipboard? clipboard = Display.GetDefault()?.GetClipboard();
        if (clipboard == null)
        {
          return;
        }

        clipboard.SetText(text);
        DiagnosticLogBuffer.Shared.Add("debug", "clipboard", $"in-process write ok: len={text.Length}");
      }
      catch (Exception e)
      {
        DiagnosticLogBuffer.Shared.Add("debug", "clipboard", $"in-process write threw: {e.GetType().Name}");
      }
    });
  }
}
