using Scry.Shared.Displays;

namespace Scry.Host.VirtualDisplay;

/// <summary>Creating and removing the virtual display device (<see cref="WindowsVirtualDisplayPlatform"/>).</summary>
public interface IVirtualDisplayPlatform
{
    VirtualDisplayFacts Facts();
    /// <summary>Creates the display at <paramref name="first"/>; null on success, else what went wrong.</summary>
    string? Create(PixelSize first);
    void Close();
}

/// <summary>The host's one virtual display, as sessions use it (see <see cref="VirtualDisplayHost"/>).</summary>
public interface IVirtualDisplayHost
{
    bool Exists { get; }
    PixelSize? CreatedFor { get; }
    string? WhyUnavailable();
    Task<bool> CreateAsync(PixelSize size);
    Task RemoveAsync(string reason);
    void ReleaseWithGrace();
    void Hold();
    void Release();
}
