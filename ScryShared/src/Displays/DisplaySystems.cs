namespace Scry.Shared.Displays;

/// <summary>
/// The host's screens as <see cref="HostDisplayEngine"/> sees them: a platform adapter reads and
/// changes one device's mode; tests pass a fake.
/// </summary>
public interface IHostDisplaySystem
{
    /// <summary>The device's current mode, or <c>null</c> when it can't be read.</summary>
    HostDisplayModeInfo? CurrentMode(string device);

    /// <summary>Every mode the device advertises.</summary>
    IReadOnlyList<HostDisplayModeInfo> ListModes(string device);

    /// <summary>The device's DPI scale (1.0 at 100%).</summary>
    double Scale(string device);

    /// <summary>Switches the device to <paramref name="mode"/>; false when refused.</summary>
    bool Apply(string device, HostDisplayModeInfo mode);

    /// <summary>Puts the device back on its registry (user) mode; false when that fails.</summary>
    bool Restore(string device);
}

/// <summary>
/// The configuration transaction <see cref="DisplayArrangeApply"/> drives: read a position, stage
/// a move, then take every staged move in one call. Nonzero results are platform error codes.
/// </summary>
public interface IDisplayPositionSystem
{
    /// <summary>The device's desktop position, or <c>null</c> when it can't be read.</summary>
    (int X, int Y)? Read(string device);

    /// <summary>Stages a move of the device to (<paramref name="x"/>, <paramref name="y"/>); 0 on success.</summary>
    int Stage(string device, int x, int y, bool main);

    /// <summary>Applies every staged move at once; 0 on success.</summary>
    int ApplyStaged();
}

/// <summary>What a second-display request asks for.</summary>
public enum SecondDisplayRequestKind { Open, Close, Invalid }

/// <summary>What <see cref="SecondDisplayChoice.Decide"/> planned for a request.</summary>
public enum SecondDisplayPlanKind { Close, Refuse, Open, OpenVirtual }

/// <summary>How our virtual display moves to a new size (<see cref="VirtualDisplayPolicy.DecideResize"/>).</summary>
public enum VirtualResize { Nothing, InPlace, Recreate, Create }

/// <summary>Who owns the configured virtual-display driver path (<see cref="VirtualDisplayPolicy.OwnerOf"/>).</summary>
public enum VddPathOwner { Unset, Ours, Foreign }

/// <summary>Where the virtual-display setup stands on this PC (<see cref="VirtualDisplayPolicy.SetupStatusFrom"/>).</summary>
public enum VirtualDisplaySetupStatus { NotOffered, NotSetUp, Pending, Declined, Installed, Ready, Unavailable }
