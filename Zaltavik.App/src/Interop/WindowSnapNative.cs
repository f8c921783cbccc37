using System.Runtime.InteropServices;

namespace Zaltavik.App.Interop;

/// <summary>
/// Aero Snap geometry: tells a Win+Arrow snap apart and narrows a window snapped to the left or
/// right edge to a remembered width.
/// </summary>
public static class WindowSnapNative
{
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;
    private const uint MonitorDefaultToNearest = 2;
    private const int ExtendedFrameBounds = 9;
    private const uint NoZOrder = 0x0004;
    private const uint NoActivate = 0x0010;

    /// <summary>True while a Windows key is held, as it is during a keyboard snap.</summary>
    public static bool IsWinKeyDown() => (GetAsyncKeyState(VkLWin) & 0x8000) != 0 || (GetAsyncKeyState(VkRWin) & 0x8000) != 0;

    /// <summary>
    /// When <paramref name="hwnd"/> fills the work area's height against its left or right edge and
    /// is wider than <paramref name="width"/> pixels, narrows it to that width on the same edge.
    /// </summary>
    public static void NarrowIfSnapped(IntPtr hwnd, int width)
    {
        if (!GetWindowRect(hwnd, out var window))
            return;
        // The visible frame leaves out the invisible resize borders that GetWindowRect includes.
        var frame = DwmGetWindowAttribute(hwnd, ExtendedFrameBounds, out NativeRect visible, Marshal.SizeOf<NativeRect>()) == 0
            ? visible
            : window;

        var info = new CursorNative.MonitorInfo { Size = Marshal.SizeOf<CursorNative.MonitorInfo>() };
        if (!CursorNative.GetMonitorInfo(MonitorFromWindow(hwnd, MonitorDefaultToNearest), ref info))
            return;
        var area = info.WorkArea;

        var fullHeight = frame.Top == area.Top && frame.Bottom == area.Bottom;
        var left = frame.Left == area.Left;
        var right = frame.Right == area.Right;
        // A window touching both edges is maximised-like, not snapped to one side.
        if (!fullHeight || left == right || frame.Right - frame.Left <= width)
            return;

        // The invisible borders are added back, so the visible frame ends up exactly width wide.
        var borders = (window.Right - window.Left) - (frame.Right - frame.Left);
        var x = left ? window.Left : area.Right - width - (frame.Left - window.Left);
        SetWindowPos(hwnd, IntPtr.Zero, x, window.Top, width + borders, window.Bottom - window.Top, NoZOrder | NoActivate);
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr window, int attribute, out NativeRect value, int size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
}
