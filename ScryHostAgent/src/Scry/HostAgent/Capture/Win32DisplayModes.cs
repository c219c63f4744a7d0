using System.Runtime.InteropServices;
using Scry.Shared.Displays;

namespace Scry.HostAgent.Capture;

/// <summary>
/// The Windows side of <see cref="HostDisplayEngine"/> and <see cref="DisplayArrangeApply"/>: reads and
/// switches a GDI display's mode (EnumDisplaySettingsEx / ChangeDisplaySettingsEx), reads its DPI
/// scale, and stages and applies desktop positions.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Win32DisplayModes : IHostDisplaySystem, IDisplayPositionSystem
{
    public enum ApplyResult { Applied, NoSuchMode, Refused }

    private const int ENUM_CURRENT_SETTINGS = -1;
    private const uint CDS_UPDATEREGISTRY = 0x1, CDS_NORESET = 0x10000000, CDS_SET_PRIMARY = 0x10;
    private const int DISP_CHANGE_SUCCESSFUL = 0;
    private const uint DM_POSITION = 0x20, DM_BITSPERPEL = 0x40000, DM_PELSWIDTH = 0x80000, DM_PELSHEIGHT = 0x100000,
        DM_DISPLAYFREQUENCY = 0x400000;
    private const uint DM_INTERLACED = 0x2;

    public HostDisplayModeInfo? CurrentMode(string device) =>
        Read(device, ENUM_CURRENT_SETTINGS, out var dm) ? ToInfo(dm) : null;

    public IReadOnlyList<HostDisplayModeInfo> ListModes(string device)
    {
        var modes = new List<HostDisplayModeInfo>();
        for (int i = 0; Read(device, i, out var dm); i++) modes.Add(ToInfo(dm));
        return modes;
    }

    public double Scale(string device)
    {
        if (!Read(device, ENUM_CURRENT_SETTINGS, out var dm)) return 1.0;
        var monitor = MonitorFromPoint(new POINT { X = dm.dmPositionX + 1, Y = dm.dmPositionY + 1 }, 2);
        return GetDpiForMonitor(monitor, 0, out uint dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0;
    }

    public bool Apply(string device, HostDisplayModeInfo mode)
    {
        if (!Read(device, ENUM_CURRENT_SETTINGS, out var dm)) return false;
        dm.dmPelsWidth = (uint)mode.PixelWidth;
        dm.dmPelsHeight = (uint)mode.PixelHeight;
        dm.dmDisplayFrequency = (uint)mode.RefreshHz;
        dm.dmBitsPerPel = (uint)mode.BitsPerPixel;
        dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY | DM_BITSPERPEL;
        // Dynamic only (no registry write): the user's own mode stays what Restore puts back.
        return ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, 0, IntPtr.Zero) == DISP_CHANGE_SUCCESSFUL;
    }

    public bool Restore(string device) =>
        ChangeDisplaySettingsEx(device, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero) == DISP_CHANGE_SUCCESSFUL;

    /// <summary>Switches <paramref name="device"/> to a listed mode of this size and saves it as the device's mode.</summary>
    public static ApplyResult ApplySaved(string device, int width, int height, int refreshHz)
    {
        var system = new Win32DisplayModes();
        var match = system.ListModes(device)
            .Where(m => m.PixelWidth == width && m.PixelHeight == height)
            .OrderBy(m => Math.Abs(m.RefreshHz - refreshHz)).ThenByDescending(m => m.BitsPerPixel)
            .Cast<HostDisplayModeInfo?>().FirstOrDefault();
        if (match is not { } mode || !Read(device, ENUM_CURRENT_SETTINGS, out var dm)) return ApplyResult.NoSuchMode;
        dm.dmPelsWidth = (uint)mode.PixelWidth;
        dm.dmPelsHeight = (uint)mode.PixelHeight;
        dm.dmDisplayFrequency = (uint)mode.RefreshHz;
        dm.dmFields = DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
        return ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, CDS_UPDATEREGISTRY, IntPtr.Zero) == DISP_CHANGE_SUCCESSFUL
            ? ApplyResult.Applied
            : ApplyResult.Refused;
    }

    /// <summary>Waits until the screen list reports <paramref name="device"/> at the given pixel size; false on timeout.</summary>
    public static async Task<bool> WaitForScreenSizeAsync(string device, int width, int height, TimeSpan timeout)
    {
        var deadline = Environment.TickCount64 + (long)timeout.TotalMilliseconds;
        while (true)
        {
            var screen = System.Windows.Forms.Screen.AllScreens
                .FirstOrDefault(s => string.Equals(s.DeviceName, device, StringComparison.OrdinalIgnoreCase));
            if (screen is not null && screen.Bounds.Width == width && screen.Bounds.Height == height) return true;
            if (Environment.TickCount64 >= deadline) return false;
            await Task.Delay(100).ConfigureAwait(false);
        }
    }

    public (int X, int Y)? Read(string device) =>
        Read(device, ENUM_CURRENT_SETTINGS, out var dm) ? (dm.dmPositionX, dm.dmPositionY) : null;

    public int Stage(string device, int x, int y, bool main)
    {
        if (!Read(device, ENUM_CURRENT_SETTINGS, out var dm)) return -1;
        dm.dmPositionX = x;
        dm.dmPositionY = y;
        dm.dmFields = DM_POSITION;
        uint flags = CDS_UPDATEREGISTRY | CDS_NORESET | (main ? CDS_SET_PRIMARY : 0);
        return ChangeDisplaySettingsEx(device, ref dm, IntPtr.Zero, flags, IntPtr.Zero);
    }

    public int ApplyStaged() => ChangeDisplaySettingsEx(null, IntPtr.Zero, IntPtr.Zero, 0, IntPtr.Zero);

    private static bool Read(string device, int index, out DEVMODE dm)
    {
        dm = new DEVMODE { dmSize = (ushort)Marshal.SizeOf<DEVMODE>() };
        return EnumDisplaySettingsEx(device, index, ref dm, 0);
    }

    private static HostDisplayModeInfo ToInfo(DEVMODE dm) => new(
        (int)dm.dmPelsWidth, (int)dm.dmPelsHeight, (int)dm.dmDisplayFrequency, (int)dm.dmBitsPerPel,
        (dm.dmDisplayFlags & DM_INTERLACED) != 0, (int)dm.dmDisplayFixedOutput);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public ushort dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public uint dmFields;
        public int dmPositionX, dmPositionY;
        public uint dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public uint dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsEx(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? lpszDeviceName, ref DEVMODE lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string? lpszDeviceName, IntPtr lpDevMode, IntPtr hwnd, uint dwflags, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromPoint(POINT pt, uint dwFlags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(IntPtr hmonitor, int dpiType, out uint dpiX, out uint dpiY);
}
