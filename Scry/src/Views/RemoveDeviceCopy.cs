using Scry.Shell;

namespace Scry.Views;

/// <summary>
/// Copy for the remove-a-device confirmation card: names the device and says what removal
/// means — it leaves this list until it registers again.
/// </summary>
public static class RemoveDeviceCopy
{
    /// <summary>"Remove {displayName}?" — display name is generic or label only.</summary>
    public static string Title(string displayName) => DeviceNaming.RemoveTitle(displayName);

    /// <summary>Body line under the title.</summary>
    public const string Message = "It won't be reachable from this list until it re-registers.";

    /// <summary>Confirm button.</summary>
    public const string ConfirmButton = "Remove";

    /// <summary>Cancel button.</summary>
    public const string CancelButton = "Cancel";
}
