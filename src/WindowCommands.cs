/*
 * Wraps Win32 calls that minimize, restore, maximize, move, resize and retitle a window, and finds
 * or waits for visible top-level windows by a case-insensitive title fragment. Each of these
 * actions first checks the handle with WindowHelper.IsAlive and returns false without calling
 * Win32 when that check fails. The waiting methods poll FindByTitle or the foreground window until
 * a millisecond timeout runs out.
 */
namespace FistRunner;

/// <summary>
/// FIST ODIN の <c>!WGF</c>/<c>!WLF</c>/<c>!GFC</c>/<c>!MVW</c>/<c>!MWW</c>/<c>!ICZ</c>/<c>!OPI</c>/<c>!ZOO</c>/<c>!CFC</c>/<c>!SWT</c> 系のウィンドウ操作ラッパー。
/// </summary>
public static class WindowCommands
{
    /// <summary>最小化 (アイコン化)。</summary>
    public static bool Minimize(nint hwnd)
    {
        if (!WindowHelper.IsAlive(hwnd)) return false;
        return NativeMethods.ShowWindow(hwnd, NativeMethods.SW_MINIMIZE);
    }

    /// <summary>元のサイズに戻す。</summary>
    public static bool Restore(nint hwnd)
    {
        if (!WindowHelper.IsAlive(hwnd)) return false;
        return NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
    }

    /// <summary>全画面表示 (最大化)。</summary>
    public static bool Maximize(nint hwnd)
    {
        if (!WindowHelper.IsAlive(hwnd)) return false;
        return NativeMethods.ShowWindow(hwnd, NativeMethods.SW_MAXIMIZE);
    }

    /// <summary>ウィンドウ位置を (x, y) に移動。サイズは現在値を維持。</summary>
    public static bool Move(nint hwnd, int x, int y)
    {
        if (!WindowHelper.IsAlive(hwnd)) return false;
        // The current size is read from the window rectangle so that only the position changes. If
        // the rectangle cannot be read, the window is not moved.
        if (!NativeMethods.GetWindowRect(hwnd, out var r)) return false;
        return NativeMethods.MoveWindow(hwnd, x, y, r.Width, r.Height, true);
    }

    /// <summary>ウィンドウの幅・高さを変更。位置は現在値を維持。</summary>
    public static bool Resize(nint hwnd, int width, int height)
    {
        if (!WindowHelper.IsAlive(hwnd)) return false;
        if (!NativeMethods.GetWindowRect(hwnd, out var r)) return false;
        // Mirrors Move: the current top-left corner is kept, and only width and height are
        // replaced.
        return NativeMethods.MoveWindow(hwnd, r.Left, r.Top, width, height, true);
    }

    /// <summary>
    /// タイトルに <paramref name="titleSubstring"/> を部分一致で含む最初の可視トップレベル
    /// ウィンドウのハンドルを返す。
    /// </summary>
    public static nint FindByTitle(string titleSubstring)
    {
        // Every title contains an empty fragment, so an empty fragment is rejected up front and
        // yields zero.
        if (string.IsNullOrEmpty(titleSubstring)) return nint.Zero;
        nint found = nint.Zero;
        NativeMethods.EnumWindows((hwnd, _) =>
        {
            // Returning true continues the enumeration. Returning false on the first match stops
            // it and leaves that handle in the captured variable. Invisible and untitled windows
            // are skipped.
            if (!NativeMethods.IsWindowVisible(hwnd)) return true;
            var title = WindowHelper.GetTitle(hwnd);
            if (string.IsNullOrEmpty(title)) return true;
            if (title.Contains(titleSubstring, StringComparison.OrdinalIgnoreCase))
            {
                found = hwnd;
                return false;
            }
            return true;
        }, nint.Zero);
        return found;
    }

    /// <summary>ウィンドウタイトルを変更 (WM_SETTEXT)。</summary>
    public static bool SetTitle(nint hwnd, string newTitle)
    {
        if (!WindowHelper.IsAlive(hwnd)) return false;
        return NativeMethods.SetWindowText(hwnd, newTitle);
    }

    /// <summary>
    /// !WGF "タイトル部分一致" 相当。出現まで待つ（最大 <paramref name="timeoutMs"/>）。
    /// 結果は bool で返す。
    /// </summary>
    public static bool WaitForWindow(string titleSubstring, int timeoutMs = 30000)
    {
        int start = Environment.TickCount;
        // Subtracting TickCount values as ints keeps the elapsed time correct across counter
        // wraparound. Each 100 ms poll runs a full window enumeration, and an empty fragment never
        // matches, so it waits for the full timeout.
        while (Environment.TickCount - start < timeoutMs)
        {
            if (FindByTitle(titleSubstring) != nint.Zero) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>!WLF "タイトル部分一致"。消失まで待つ（最大 <paramref name="timeoutMs"/>）。</summary>
    public static bool WaitWhileWindow(string titleSubstring, int timeoutMs = 30000)
    {
        int start = Environment.TickCount;
        while (Environment.TickCount - start < timeoutMs)
        {
            // Here an empty fragment returns true at once, because FindByTitle yields zero for it.
            if (FindByTitle(titleSubstring) == nint.Zero) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    /// <summary>
    /// !CFC 相当。対象ウィンドウ <paramref name="targetHwnd"/> が前面に来るのを最大
    /// <paramref name="timeoutMs"/> 待ち、戻り値 true で「切替完了」を返す。
    /// </summary>
    public static bool ConfirmFocus(nint targetHwnd, int timeoutMs = 3000)
    {
        if (!WindowHelper.IsAlive(targetHwnd)) return false;
        int start = Environment.TickCount;
        while (Environment.TickCount - start < timeoutMs)
        {
            // This only observes the foreground window every 50 ms, about 60 checks with the 3000
            // ms default; it never activates the target.
            if (NativeMethods.GetForegroundWindow() == targetHwnd) return true;
            Thread.Sleep(50);
        }
        return false;
    }
}
