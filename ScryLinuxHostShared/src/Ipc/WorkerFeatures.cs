namespace ScryLinuxHost.Shared.Ipc;

/// <summary>
/// Optional-feature tokens exchanged in HelloAck.features. Values must stay
/// byte-for-byte stable: a rename here would silently disable the matching
/// feature on the other side of the connection.
/// </summary>
public static class WorkerFeatures
{
    /// <summary>
    /// Absence of a token from the announced features means the feature is off, so an unknown or
    /// misspelled value is ignored rather than rejected.
    /// </summary>
    public const string TextInput = "text_input";
    public const string CursorShapes = "cursor_shapes";
    public const string MoveWindow = "move_window";
    public const string SecondDisplay = "second_display";
    public const string VirtualDisplay = "virtual_display";
}
