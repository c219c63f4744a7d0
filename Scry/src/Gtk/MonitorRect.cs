using Scry.Client;

namespace Scry.Gtk;

/// <summary>A monitor's rectangle in display coordinates, with its effective scale.</summary>
internal readonly record struct MonitorRect(int X, int Y, int Width, int Height, double Scale)
{
    /// <summary>The screen this monitor presents as, at its own scale.</summary>
    public ClientScreen? Screen => ClientScreen.From(Width, Height, Scale);

    /// <summary>Whether both monitors cover the same rectangle, whatever their scales.</summary>
    public bool SamePlace(MonitorRect other)
        => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
}
