using CommunityToolkit.Mvvm.ComponentModel;
using Scry.Onboarding;

namespace Scry.ViewModels;

/// <summary>
/// One row in the consumer-native Permissions step (PERM-1: the ViewModel-local
/// presentation carrier for <c>PermissionsPage.axaml</c>). Exactly two instances exist,
/// one per <see cref="ScryFeatureInfo.RequiresReadiness"/> feature (<see cref="ScryFeature.ScreenCapture"/>,
/// <see cref="ScryFeature.RemoteInput"/>), built by <c>PermissionsViewModel</c> from a
/// fresh <c>ReadinessProbe.Probe</c> on entering the Permissions step. Copy resolves via
/// the <see cref="ScryFeature"/> accessors — no hardcoded duplicate strings.
/// </summary>
public sealed partial class PermissionRow : ObservableObject
{
    /// <summary>
    /// Granted is not set here; it stays false until the owner assigns it, so a new row reads as
    /// not granted.
    /// </summary>
    public PermissionRow(ScryFeature feature)
    {
        Feature = feature;
    }

    public ScryFeature Feature { get; }

    /// <summary>Consumer-voice title — terse screen noun, mirrors the Feature step's
    /// own strings: "Screen capture" / "Remote control".</summary>
    public string Title => Feature == ScryFeature.ScreenCapture ? "Screen capture" : "Remote control";

    /// <summary>Why this matters to the user, via <see cref="ScryFeatureInfo.Detail"/>.</summary>
    public string Detail => Feature.Detail();

    /// <summary>
    /// The toolkit generates the public Granted property with change notification, so the row
    /// updates when readiness is re-checked.
    /// </summary>
    [ObservableProperty]
    private bool _granted;
}
