using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Scry.Shared.Input;
using Scry.Shared.Ipc;

namespace Scry.HostAgent.Input;

/// <summary>
/// Replays the viewer's input on this desktop with <c>SendInput</c>. Pointer positions arrive as
/// fractions of the streamed display (slot 1) or of the second display (slot 2) and are mapped to
/// desktop pixels by <see cref="InputSlots"/>; keys are Windows virtual-key codes planned by
/// <see cref="KeyboardInputPlan"/>, wheel steps by <see cref="WheelInputPlan"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class InputInjectionService(ILogger log)
{
    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4,
        MOUSEEVENTF_RIGHTDOWN = 0x8, MOUSEEVENTF_RIGHTUP = 0x10, MOUSEEVENTF_MIDDLEDOWN = 0x20, MOUSEEVENTF_MIDDLEUP = 0x40,
        MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_HWHEEL = 0x1000, MOUSEEVENTF_VIRTUALDESK = 0x4000, MOUSEEVENTF_ABSOLUTE = 0x8000;

    private readonly object _lock = new();
    private readonly InputSlots _slots = new();
    private readonly HashSet<int> _heldKeys = [];
    private SlotRect _fallback;

    public void SetActiveCaptureBounds(Rectangle? bounds)
    {
        lock (_lock)
        {
            _fallback = bounds is { } b ? new SlotRect(b.X, b.Y, b.Width, b.Height) : default;
            _slots.Set(InputSlots.Main, bounds is { } r ? new SlotRect(r.X, r.Y, r.Width, r.Height) : null);
        }
    }

    public void SetSecondSlotBounds(Rectangle? bounds)
    {
        lock (_lock)
            _slots.Set(InputSlots.Second, bounds is { } r ? new SlotRect(r.X, r.Y, r.Width, r.Height) : null);
    }

    /// <summary>Injects one input event; an event that maps to nothing sends nothing (Sent 0, no error).</summary>
    public InputInjectionResult Inject(InputEventBody e)
    {
        lock (_lock)
        {
            var inputs = new List<INPUT>();
            switch (e.EventType)
            {
                case "mouse-move":
                case "mouse-down":
                case "mouse-up":
                    if (_slots.Point(e.Slot, e.X ?? double.NaN, e.Y ?? double.NaN, _fallback) is not { } p) break;
                    inputs.Add(Move(p.X, p.Y));
                    if (e.EventType != "mouse-move") inputs.Add(Mouse(ButtonFlag(e.Button, e.EventType == "mouse-down"), 0));
                    break;
                case "mouse-scroll":
                    var scroll = _slots.ScrollFor(e.Slot);
                    if (scroll.Kind == InputSlots.ScrollKind.Drop) break;
                    if (scroll.Kind == InputSlots.ScrollKind.MoveThenPost) inputs.Add(Move(scroll.X, scroll.Y));
                    foreach (var w in WheelInputPlan.ForScroll(e.Dx, e.Dy))
                        inputs.Add(Mouse(w.Horizontal ? MOUSEEVENTF_HWHEEL : MOUSEEVENTF_WHEEL, w.MouseData));
                    break;
                case "key-down":
                case "key-up":
                    if (e.KeyCode is not int vk || vk <= 0 || vk > 0xFE) break;
                    bool down = e.EventType == "key-down";
                    if (down) _heldKeys.Add(vk); else _heldKeys.Remove(vk);
                    inputs.Add(Key(KeyboardInputPlan.ForKey(vk, down, MapScan)));
                    break;
                case "text-input":
                    var plan = KeyboardInputPlan.ForText(e.Text ?? string.Empty, _heldKeys, MapScan, out var rejection);
                    if (rejection != KeyboardInputPlan.TextRejection.None)
                        log.LogDebug("text-input dropped: {Rejection}", rejection);
                    inputs.AddRange(plan.Select(Key));
                    break;
                case "reset-input-state":
                    inputs.AddRange(_heldKeys.Select(k => Key(KeyboardInputPlan.ForKey(k, false, MapScan))));
                    _heldKeys.Clear();
                    break;
            }
            if (inputs.Count == 0) return new InputInjectionResult(0, 0, string.Empty);
            uint sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<INPUT>());
            int gle = sent == 0 ? Marshal.GetLastWin32Error() : 0;
            return new InputInjectionResult((int)sent, gle, gle == 0 ? string.Empty : $"{new System.ComponentModel.Win32Exception(gle).Message} ({gle})");
        }
    }

    private static uint ButtonFlag(string? button, bool down) => button switch
    {
        MouseButtonWire.Right => down ? MOUSEEVENTF_RIGHTDOWN : MOUSEEVENTF_RIGHTUP,
        MouseButtonWire.Middle => down ? MOUSEEVENTF_MIDDLEDOWN : MOUSEEVENTF_MIDDLEUP,
        _ => down ? MOUSEEVENTF_LEFTDOWN : MOUSEEVENTF_LEFTUP,
    };

    /// <summary>An absolute move on the virtual desktop (0..65535 across all monitors).</summary>
    private static INPUT Move(int x, int y)
    {
        var vs = System.Windows.Forms.SystemInformation.VirtualScreen;
        int nx = (int)((x - vs.Left) * 65535.0 / Math.Max(1, vs.Width - 1));
        int ny = (int)((y - vs.Top) * 65535.0 / Math.Max(1, vs.Height - 1));
        var input = Mouse(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE | MOUSEEVENTF_VIRTUALDESK, 0);
        input.U.mi.dx = nx;
        input.U.mi.dy = ny;
        return input;
    }

    private static INPUT Mouse(uint flags, int data) =>
        new() { type = INPUT_MOUSE, U = new InputUnion { mi = new MOUSEINPUT { dwFlags = flags, mouseData = data } } };

    private static INPUT Key(KeyboardInputPlan.PlannedKey k) =>
        new() { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = k.Vk, wScan = k.Scan, dwFlags = k.Flags } } };

    private static uint MapScan(int vk) => MapVirtualKey((uint)vk, 0 /* MAPVK_VK_TO_VSC */);

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion U; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy, mouseData; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public IntPtr dwExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);
}
