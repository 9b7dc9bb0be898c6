using System.Runtime.InteropServices;

namespace FistRunner;

/// <summary>!MMV / !MLC / !MDC / !MRC / !MLK / !MLD / !MLU のマウス操作。座標はスクリーン座標。</summary>
public static class MouseCommands
{
    public static void Move(int x, int y) => NativeMethods.SetCursorPos(x, y);

    public static void LeftClick(int x, int y)
    {
        Move(x, y);
        SendButtons(NativeMethods.MOUSEEVENTF_LEFTDOWN, NativeMethods.MOUSEEVENTF_LEFTUP);
    }

    public static void DoubleClick(int x, int y)
    {
        Move(x, y);
        SendButtons(NativeMethods.MOUSEEVENTF_LEFTDOWN, NativeMethods.MOUSEEVENTF_LEFTUP, NativeMethods.MOUSEEVENTF_LEFTDOWN, NativeMethods.MOUSEEVENTF_LEFTUP);
    }

    public static void RightClick(int x, int y)
    {
        Move(x, y);
        SendButtons(NativeMethods.MOUSEEVENTF_RIGHTDOWN, NativeMethods.MOUSEEVENTF_RIGHTUP);
    }

    /// <summary>ポインタを操作の邪魔にならない位置 (x, y) へ退避する。</summary>
    public static void Park(int x, int y) => Move(x, y);

    public static void LeftDown(int x, int y)
    {
        Move(x, y);
        SendButtons(NativeMethods.MOUSEEVENTF_LEFTDOWN);
    }

    public static void LeftUp(int x, int y)
    {
        Move(x, y);
        SendButtons(NativeMethods.MOUSEEVENTF_LEFTUP);
    }

    private static void SendButtons(params uint[] flags)
    {
        var inputs = flags.Select(f => new NativeMethods.INPUT
        {
            type = NativeMethods.INPUT_MOUSE,
            u = new NativeMethods.InputUnion { mi = new NativeMethods.MOUSEINPUT { dwFlags = f } },
        }).ToArray();
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(NativeMethods.INPUT)));
    }
}
