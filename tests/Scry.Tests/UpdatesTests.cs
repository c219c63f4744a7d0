using System.Text.Json;
using Scry.Services;
using Velopack;
using Velopack.Locators;

namespace Scry.Tests;

/// <summary>The GTK client's update check over Velopack, reading the local feed folder the update-feed setting names.</summary>
public sealed class UpdatesTests
{
    [Fact]
    public async Task CheckFindsTheNewerReleaseOfTheConfiguredFeedOnceInstalled()
    {
        var dir = Directory.CreateTempSubdirectory("scry-updates-").FullName;
        var feed = Directory.CreateDirectory(Path.Combine(dir, "feed")).FullName;
        File.WriteAllText(Path.Combine(feed, "releases.linux.json"), """
            {"Assets":[{"PackageId":"Scry","Version":"1.1.0","Type":"Full","FileName":"Scry-1.1.0-linux-full.nupkg",
              "SHA1":"00","Size":1,"NotesMarkdown":"## 1.1.0\n- Faster reconnects"}]}
            """);
        File.WriteAllText(Path.Combine(dir, "config.json"), JsonSerializer.Serialize(new { updateFeedUrl = feed }));
        Environment.SetEnvironmentVariable("SCRY_CONFIG", Path.Combine(dir, "config.json"));

        // A build Velopack did not install has nothing to update: the check says "up to date".
        Assert.Equal((true, null), await new VelopackUpdateService().TryCheckForUpdatesAsync());

        VelopackApp.Build().SetLocator(new TestVelopackLocator("Scry", "1.0.0", Path.Combine(dir, "packages"), null)).Run();
        var (reachable, update) = await new VelopackUpdateService().TryCheckForUpdatesAsync();

        Assert.True(reachable);
        Assert.Equal("1.1.0", update!.TargetVersion);
        Assert.Equal("Faster reconnects", VelopackUpdateService.TryGetReleaseNoteLine(update));
    }
}
