/*
 * Declares the user32 and dwmapi entry points for global hotkeys and for reading the foreground
 * window's frame. The constants are the hotkey message (0x0312) and the extended-frame-bounds
 * attribute (9).
 */
using System.Runtime.InteropServices;

namespace Mivetia.Native;

/// <summary>The Win32 calls behind the global hotkeys and the window capture.</summary>
internal static class Win32
{
    public const int HotkeyMessage = 0x0312, ExtendedFrameBounds = 9;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint window, int attribute, out Rect value, int size);

    /// <summary>
    /// Sequential layout matches the Win32 RECT that DwmGetWindowAttribute fills: four ints in this
    /// order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect { public int Left, Top, Right, Bottom; }
}
