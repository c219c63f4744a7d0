namespace ScryClient.Tests;

public class HostResolutionTests
{
    private sealed class MemoryStore : IHostDisplayChoiceStore
    {
        public readonly Dictionary<string, string> Values = new();
        public string? Get(string key) => Values.TryGetValue(key, out var v) ? v : null;
        public void Set(string key, string value) => Values[key] = value;
    }

    [Theory]
    [InlineData(ResolutionChoice.Host)]
    [InlineData(ResolutionChoice.Match)]
    [InlineData(ResolutionChoice.Qhd)]
    [InlineData(ResolutionChoice.FullHd)]
    public void SavedChoiceLoadsBack(ResolutionChoice choice)
    {
        var store = new MemoryStore();
        HostResolution.SaveChoice(choice, "dev-1", store);
        Assert.Equal(choice, HostResolution.LoadChoice("dev-1", store, automatic: ResolutionChoice.Match));
    }

    [Fact]
    public void UnknownOrMissingChoiceTakesTheAutomaticFallback()
    {
        var store = new MemoryStore();
        Assert.Equal(ResolutionChoice.Match, HostResolution.LoadChoice("dev-1", store, ResolutionChoice.Match));
        store.Set(HostResolution.StorageKey("dev-1"), "{\"mode\":\"client\",\"width\":1280,\"height\":720}");
        Assert.Equal(ResolutionChoice.Host, HostResolution.LoadChoice("dev-1", store));
        store.Set(HostResolution.StorageKey("dev-1"), "not json");
        Assert.Equal(ResolutionChoice.Match, HostResolution.LoadChoice("dev-1", store, ResolutionChoice.Match));
    }

    [Fact]
    public void FileStoreKeepsChoicesAcrossInstances()
    {
        var path = Path.Combine(Path.GetTempPath(), $"scry-choice-{Guid.NewGuid():N}.json");
        try
        {
            HostResolution.SaveChoice(ResolutionChoice.FullHd, "dev-2", new HostDisplayChoiceFileStore(path));
            Assert.Equal(ResolutionChoice.FullHd, HostResolution.LoadChoice("dev-2", new HostDisplayChoiceFileStore(path)));
        }
        finally { File.Delete(path); }
    }
}
