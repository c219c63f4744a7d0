/*
 * Builds the stream-quality part of Preferences, with one labeled dropdown per setting bound to
 * the view model's QualitySettings through delegates that supply options, display text, the
 * current value and a With-style update. Row wires each dropdown and stores a sync closure that
 * rebuilds its choices from the latest settings. Sync replays every closure with _suppress set, so
 * selections made by code are not written back. A user selection stores the new settings, resyncs
 * all rows and calls the preset callback. The status label follows the shared stream-quality
 * status only while the section is visible.
 */
using Gio;
using GObject;
using Gtk;
using Scry.Services;
using Scry.ViewModels;
using Scry.Views;

namespace Scry.Gtk;

/// <summary>
/// The stream-quality details in Preferences: one dropdown row per setting, plus
/// the live stream-quality status.
/// </summary>
internal sealed class QualitySettingsSection
{
    readonly SettingsViewModel _vm;
    readonly System.Action _onPresetChanged;
    public Box Root { get; }
    readonly Label _status;
    readonly System.Action _statusChanged;
    /// <summary>
    /// One refresh closure per row, added by Row in the order the rows are built in the
    /// constructor.
    /// </summary>
    readonly List<System.Action> _syncs = new();
    /// <summary>
    /// True only while Sync runs, so dropdown notifications caused by the rebuild are ignored.
    /// </summary>
    bool _suppress;

    public QualitySettingsSection(SettingsViewModel vm, System.Action onPresetChanged)
    {
        _vm = vm;
        _onPresetChanged = onPresetChanged;
        Root = BravelyAccountGtk.GtkUi.Box(Orientation.Vertical, 8);
        Root.MarginTop = 8;

        var head = Label.New("Details");
        head.AddCssClass("h2");
        head.Halign = Align.Start;
        Root.Append(head);

        Row("Stream size", s => s.ResolutionOptions, v => $"{v}p long edge",
          s => s.MaxDimension, (s, v) => s.WithMaxDimension(v));
        Row("Frame rate", _ => StreamQualitySettings.FrameRateChoices, v => $"{v} fps",
          s => s.Fps, (s, v) => s.WithFps(v));
        Row("Minimum bitrate", s => s.MinBitrateOptions, StreamQualitySettings.BitrateLabel,
          s => s.MinBitrateBps, (s, v) => s.WithMinBitrate(v));
        Row("Maximum bitrate", s => s.MaxBitrateOptions, StreamQualitySettings.BitrateLabel,
          s => s.MaxBitrateBps, (s, v) => s.WithMaxBitrate(v));
        Row("H.264 level", _ => StreamQualitySettings.H264LevelChoices, v => $"H.264 {v}",
          s => s.H264Level, (s, v) => s.WithH264Level(v));
        Row("Codec", _ => StreamQualitySettings.CodecChoices, StreamQualitySettings.CodecLabel,
          s => s.Codec, (s, v) => s.WithCodec(v));
        Row("Color", _ => StreamQualitySettings.ColorModeChoices, StreamQualitySettings.ColorModeLabel,
          s => s.ColorMode, (s, v) => s.WithColorMode(v));
        Row("Viewer scaling", _ => VideoScalingModes.All, VideoScalingModes.Label,
          s => s.ScalingMode, (s, v) => s.WithScaling(v));

        _status = Label.New(string.Empty);
        _status.AddCssClass("muted");
        _status.Wrap = true;
        _status.Halign = Align.Start;
        Root.Append(_status);

        // Kept as a single delegate instance so the -= in SetVisible removes exactly what its +=
        // added.
        _statusChanged = () => BravelyAccountGtk.UiDispatcher.Post(SyncStatus);
    }

    public void Sync()
    {
        _suppress = true;
        try
        {
            foreach (var s in _syncs)
            {
                s();
            }
        }
        finally
        {
            _suppress = false;
        }

        // The fallback status text reads the settings, so it is refreshed after the rows.
        SyncStatus();
    }

    public void SetVisible(bool visible)
    {
        // Always unsubscribe first, so calling SetVisible(true) repeatedly still leaves at most
        // one subscription.
        StreamQualityStatus.Shared.Changed -= _statusChanged;
        if (visible)
        {
            StreamQualityStatus.Shared.Changed += _statusChanged;
        }

        SyncStatus();
    }

    void SyncStatus()
    {
        var settings = _vm.QualitySettings;
        // With no live text from the shared status, the label falls back to the preset's display
        // name and the settings summary.
        var text = StreamQualityStatus.Shared.Text
            ?? $"{StreamQualityPresets.DisplayName(settings.Preset)}: {settings.Summary}.";
        _status.SetText(text);
    }

    void Row<T>(string label, Func<StreamQualitySettings, IReadOnlyList<T>> options,
      Func<T, string> text, Func<StreamQualitySettings, T> current,
      Func<StreamQualitySettings, T, StreamQualitySettings> apply)
    {
        var row = BravelyAccountGtk.GtkUi.Box(Orientation.Horizontal, 12);

        var name = Label.New(label);
        name.Halign = Align.Start;
        name.Hexpand = true;
        row.Append(name);

        // Shared by the sync closure and the notify handler, so a selected index always refers to
        // the list the current model was built from.
        var shown = (IReadOnlyList<T>)Array.Empty<T>();
        var dropdown = DropDown.NewFromStrings(Array.Empty<string>());
        A11y.SetLabel(dropdown, label);
        dropdown.WidthRequest = 220;
        row.Append(dropdown);
        Root.Append(row);

        _syncs.Add(() =>
        {
            var settings = _vm.QualitySettings;
            shown = options(settings);
            var model = StringList.New(shown.Select(text).ToArray());
            dropdown.SetModel(model);

            var index = shown.ToList().FindIndex(v => EqualityComparer<T>.Default.Equals(v, current(settings)));
            // A current value that is not among the options gives -1, and the first entry is
            // selected instead. Because _suppress is set, that choice is not applied.
            dropdown.SetSelected((uint)(index < 0 ? 0 : index));
        });

        dropdown.OnNotify += (_, e) =>
        {
            if (e.Pspec.GetName() != "selected" || _suppress)
            {
                return;
            }

            var index = (int)dropdown.GetSelected();
            // Rejects a selection outside the shown list, including when nothing is selected or
            // the list is empty.
            if (index < 0 || index >= shown.Count)
            {
                return;
            }

            var before = _vm.QualitySettings;
            var next = apply(before, shown[index]);
            // Choosing the value already in effect changes nothing, so nothing is stored or
            // resynced.
            if (next == before)
            {
                return;
            }

            _vm.SetQualitySettings(next);
            // Every row's options are computed from the whole settings, so one change can alter
            // the choices in other rows.
            Sync();
            _onPresetChanged();
        };
    }
}
