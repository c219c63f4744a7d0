using Gtk;

namespace Scry.Gtk;

/// <summary>
/// Closes a modal <see cref="Window"/> when its parent is unmapped, so a dialog is
/// never left mapped over a parent that has gone away.
/// </summary>
internal static class ModalParentGuard
{
  // Reacts to the parent's unmap edge, which is when the parent is actually withdrawn.

  public static void CloseWhenParentHides(Window dialog, Window parent, Action onParentHidden)
  {
    ArgumentNullException.ThrowIfNull(dialog);
    ArgumentNullException.ThrowIfNull(parent);
    ArgumentNullException.ThrowIfNull(onParentHidden);

    // The handler stays attached for the parent's lifetime, so every later unmap of the parent
    // runs it again.
    parent.OnUnmap += (_, _) =>
    {
      onParentHidden();
      // Close can fail when the dialog is already being torn down; that failure is swallowed.
      try { dialog.Close(); } catch { /* teardown */ }
    };
  }
}
