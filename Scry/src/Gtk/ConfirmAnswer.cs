namespace Scry.Gtk;

/// <summary>
/// The answer a confirmation dialog gives back to its caller.
/// </summary>
internal enum ConfirmAnswer
{
    Confirmed,
    Declined,

    /// <summary>
    /// The dialog was closed without a choice.
    /// </summary>
    Interrupted,
}
