using System.Runtime.InteropServices;

namespace Scry.HostAgent.Capture;

/// <summary>
/// Maps each active GDI display name (<c>\\.\DISPLAYn</c>) to its adapter's device interface path,
/// read from the display configuration (QueryDisplayConfig + DisplayConfigGetDeviceInfo), so a
/// display on our virtual adapter can be told apart (<c>VirtualDisplayPolicy.IsOurAdapter</c>).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class DisplayAdapterPaths
{
    private const uint QDC_ONLY_ACTIVE_PATHS = 2;
    private const int GET_SOURCE_NAME = 1, GET_ADAPTER_NAME = 4;

    public static IReadOnlyDictionary<string, string> ByGdiName()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount) != 0) return map;
        var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new byte[modeCount * 64];
        if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, IntPtr.Zero) != 0) return map;
        for (int i = 0; i < pathCount; i++)
        {
            var source = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
            source.header = Header(GET_SOURCE_NAME, Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(), paths[i].sourceAdapterLuid, paths[i].sourceId);
            var adapter = new DISPLAYCONFIG_ADAPTER_NAME();
            adapter.header = Header(GET_ADAPTER_NAME, Marshal.SizeOf<DISPLAYCONFIG_ADAPTER_NAME>(), paths[i].sourceAdapterLuid, 0);
            if (DisplayConfigGetDeviceInfo(ref source) == 0 && DisplayConfigGetDeviceInfo(ref adapter) == 0)
                map[source.viewGdiDeviceName] = adapter.adapterDevicePath;
        }
        return map;
    }

    private static DISPLAYCONFIG_DEVICE_INFO_HEADER Header(int type, int size, long luid, uint id) =>
        new() { type = type, size = (uint)size, adapterId = luid, id = id };

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public long sourceAdapterLuid;
        public uint sourceId, sourceModeInfoIdx, sourceStatusFlags;
        public long targetAdapterLuid;
        public uint targetId, targetModeInfoIdx, outputTechnology, rotation, scaling;
        public uint refreshNumerator, refreshDenominator, scanLineOrdering;
        public int targetAvailable;
        public uint targetStatusFlags, flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public int type;
        public uint size;
        public long adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_ADAPTER_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string adapterDevicePath;
    }

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, [Out] DISPLAYCONFIG_PATH_INFO[] pathArray,
        ref uint numModeInfoArrayElements, [Out] byte[] modeInfoArray, IntPtr currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME requestPacket);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_ADAPTER_NAME requestPacket);
}
