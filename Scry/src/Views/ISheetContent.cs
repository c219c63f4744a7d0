#if WINDOWS
using System.Windows.Controls;

namespace Scry.Views;

/// <summary>
/// A view shown as a sheet by <see cref="ModalOverlayHost"/>: where focus lands, what Enter and
/// Escape/scrim do, and the host it was shown on (set by the host when the sheet becomes active).
/// </summary>
public interface ISheetContent
{
    /// <summary>The control focused when the sheet opens; null leaves focus to the host.</summary>
    Control? InitialFocus { get; }

    /// <summary>The Enter key's action; true when the sheet handled it.</summary>
    bool OnDefaultAction();

    /// <summary>Whether the sheet may be dismissed now (Escape or scrim).</summary>
    bool OnCancelRequested();

    /// <summary>The overlay host showing this sheet.</summary>
    ModalOverlayHost? Host { get; set; }
}
#endif
