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

    // The handler runs once and is then removed; it is also removed if the dialog is destroyed first.
    void OnParentUnmap(object sender, EventArgs args)
    {
      parent.OnUnmap -= OnParentUnmap;
      dialog.OnDestroy -= OnDialogDestroy;
      onParentHidden();
      // Close can fail when the dialog is already being torn down; that failure is swallowed.
      try { dialog.Close(); } catch { /* teardown */ }
    }

    void OnDialogDestroy(object sender, EventArgs args)
    {
      parent.OnUnmap -= OnParentUnmap;
      dialog.OnDestroy -= OnDialogDestroy;
    }

    parent.OnUnmap += OnParentUnmap;
    dialog.OnDestroy += OnDialogDestroy;
  }
}
