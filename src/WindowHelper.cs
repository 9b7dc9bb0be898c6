/*
 * Finds the top-level window under the mouse pointer, reads its title, checks that it still exists
 * and brings it to the foreground, treating a zero handle as no window.
 */
namespace FistRunner;

public static class WindowHelper
{
    public static nint GetWindowAtCursor()
    {
        if (!NativeMethods.GetCursorPos(out var pt))
            return nint.Zero;

        var hwnd = NativeMethods.WindowFromPoint(pt);
        if (hwnd == nint.Zero)
            return nint.Zero;

        // Climbs from a child control to its top-level window, and falls back to the child handle
        // if that lookup returns zero.
        var root = NativeMethods.GetAncestor(hwnd, NativeMethods.GA_ROOT);
        return root == nint.Zero ? hwnd : root;
    }

    public static string GetTitle(nint hwnd)
    {
        if (hwnd == nint.Zero)
            return string.Empty;

        var length = NativeMethods.GetWindowTextLength(hwnd);
        if (length <= 0)
            return string.Empty;

        // The extra slot leaves room for the terminating null; length 5 gives a 6-char buffer, so
        // at most 5 characters are copied.
        var buffer = new char[length + 1];
        var copied = NativeMethods.GetWindowText(hwnd, buffer, buffer.Length);
        return copied > 0 ? new string(buffer, 0, copied) : string.Empty;
    }

    public static bool IsAlive(nint hwnd)
    {
        return hwnd != nint.Zero && NativeMethods.IsWindow(hwnd);
    }

    public static bool Activate(nint hwnd)
    {
        return IsAlive(hwnd) && NativeMethods.SetForegroundWindow(hwnd);
    }

    /// <summary>
    /// Forces a window to foreground using Alt key workaround.
    /// Use this when normal Activate fails due to Windows foreground restrictions.
    /// </summary>
    public static bool ForceActivate(nint hwnd)
    {
        if (!IsAlive(hwnd))
            return false;

        // Simulate Alt key press/release to allow foreground change
        NativeMethods.keybd_event(0x12, 0, 0, nuint.Zero);
        // The release must follow the press so that Alt is not left held down for later input.
        NativeMethods.keybd_event(0x12, 0, NativeMethods.KEYEVENTF_KEYUP, nuint.Zero);

        return NativeMethods.SetForegroundWindow(hwnd);
    }
}
