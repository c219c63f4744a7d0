using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using WinRT;
using Windows.Graphics.DirectX.Direct3D11;

namespace Scry.HostAgent.Capture;

public partial class WgcScreenCapturer
{
    /// <summary>
    /// Creates the hardware D3D11 device (BGRA support, as WGC needs) and its WinRT
    /// <see cref="IDirect3DDevice"/> wrapper for the frame pool.
    /// </summary>
    private void InitializeD3DDevice()
    {
        if (_winrtDevice is not null) return;
        D3D11.D3D11CreateDevice(
            IntPtr.Zero, DriverType.Hardware, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0, FeatureLevel.Level_10_1 },
            out _d3dDevice, out _d3dContext).CheckError();
        using var dxgiDevice = _d3dDevice!.QueryInterface<IDXGIDevice>();
        CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out IntPtr inspectable);
        try
        {
            _winrtDevice = MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        }
        finally
        {
            Marshal.Release(inspectable);
        }
    }
}
