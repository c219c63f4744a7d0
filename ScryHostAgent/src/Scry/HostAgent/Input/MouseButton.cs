namespace Scry.HostAgent.Input;

/// <summary>Mouse buttons for cursor gestures.</summary>
public enum MouseButton
{
    /// <summary>Left button.</summary>
    Left,

    /// <summary>Right button.</summary>
    Right,

    /// <summary>Middle button.</summary>
    Middle,

    /// <summary>First side button.</summary>
    X1,

    /// <summary>Second side button.</summary>
    X2,
}
