using CommunityToolkit.Mvvm.ComponentModel;
using Scry.Onboarding;

namespace Scry.ViewModels;

/// <summary>
/// One row in the consumer-native feature toggle list. The ViewModel-local
/// presentation carrier — view components bind to this, never to
/// <see cref="ScryFeature"/> directly (copy lives on ScryFeature
/// itself, ViewModels stay as raw-data carriers).
/// </summary>
public sealed partial class FeatureToggle : ObservableObject
{
    /// <summary>
    /// The starting value goes straight into the backing field, so building a row does not raise
    /// PropertyChanged for Enabled.
    /// </summary>
    public FeatureToggle(ScryFeature feature, bool enabled)
    {
        Feature = feature;
        _enabled = enabled;
    }

    public ScryFeature Feature { get; }

    /// <summary>Consumer-voice title ("Share this machine's screen"), via <see cref="ScryFeatureInfo.Title"/>.</summary>
    public string Title => Feature.Title();

    /// <summary>Supporting detail ("Uses screen capture (PipeWire portal or X11).").</summary>
    public string Detail => Feature.Detail();

    /// <summary>
    /// The toolkit generates the public Enabled property and its change notification from this
    /// field; the toggle binds to that property.
    /// </summary>
    [ObservableProperty]
    private bool _enabled;
}
