using System.Text.Json;
using Scry.Client;
using Scry.Gtk;
using Scry.Services;
using Scry.Shared.Session;
using Scry.Views;

namespace Scry.Tests;

/// <summary>The viewer controls' rules: quality presets on the wire, render-only scaling and zoom, the display picker, stats.</summary>
public class ViewerTests
{
    [Fact]
    public void QualityPreset_SendsItsStreamSettings_AndShowsTheHostsAck()
    {
        var fast = StreamQualitySettings.CurrentDefault.WithPreset(StreamQualityPreset.Fast);
        var wire = JsonSerializer.SerializeToElement(new Dictionary<string, object?> { ["type"] = "system", ["event"] = "stream_settings_update", ["settings"] = fast.SignalingPayload() });

        var settings = StreamSettingsWire.SettingsOf(wire); // as the host reads it
        Assert.Equal(fast.MaxDimension, settings.GetProperty("maxDimension").GetInt32());
        Assert.True(fast.MaxDimension < StreamQualitySettings.CurrentDefault.MaxDimension);
        var ack = StreamSettingsWire.BuildAck(true, [], 24, fast.MaxDimension, fast.MaxBitrateBps, pointerInVideo: true);
        Assert.Equal($"Host applied {fast.Describe(fast.MaxDimension, 24, fast.MaxBitrateBps)}.",
            StreamQualityStatus.Ack(fast, (bool)ack["accepted"]!, [], (int?)ack["maxDimension"], (int?)ack["fps"], (int?)ack["maxBitrateBps"], ""));
    }

    [Fact]
    public void ScalingAndZoom_StayOnTheViewer()
    {
        var balanced = StreamQualitySettings.CurrentDefault;
        Assert.True(ViewerControls.ScalingOnly(balanced, balanced.WithScaling(VideoScalingMode.ActualSize)));
        Assert.False(ViewerControls.ScalingOnly(balanced, balanced.WithPreset(StreamQualityPreset.Sharp)));
        Assert.Equal(1, ViewportMath.NextZoomOut(ViewportMath.NextZoomIn(1)));
        Assert.True(ViewportMath.NextZoomIn(1) > 1);
    }

    [Fact]
    public void DisplayPicker_CyclesTheHostsMonitors_OneSwitchAtATime()
    {
        var picker = new ViewerDisplayPicker();
        RemoteDisplay[] monitors = [new(1, "M1", 1280, 720), new(2, "M2", 1280, 720)];
        picker.ApplyInventory(monitors, 1);
        Assert.Equal(("M1", 2), (picker.Label, picker.NextForCycle()));

        picker.BeginSwitch(DateTime.UtcNow);
        Assert.Null(picker.NextForCycle());
        picker.ApplyInventory(monitors, 2);
        Assert.Equal(("M2", 1), (picker.Label, picker.NextForCycle()));
    }

    [Fact]
    public void Stats_ShowTheDecodedSizeAndRates()
    {
        var stats = new ConnectionStatsFormatter();
        var at = DateTime.UtcNow;
        stats.Update(new StatsCounters(at, 0, 0, 0, 0, 12, "H264", 960, 540, false));
        var row = stats.Update(new StatsCounters(at.AddSeconds(1), 125_000, 30, 100, 0, 12, "H264", 1280, 720, false));

        Assert.Equal("1280×720", row[Array.IndexOf(ConnectionStatsFormatter.Labels, "Resolution")]);
        Assert.Equal("Direct", row[^1]);
        Assert.All(row, value => Assert.NotEqual(ConnectionStatsFormatter.Unknown, value));
    }
}
