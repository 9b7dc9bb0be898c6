using System.Runtime.InteropServices;

namespace FistRunner;

/// <summary>未知のコマンド文字列を、前面のウィンドウへそのまま (日本語も) キー入力する。</summary>
public static class KeyboardCommands
{
    public static void Send(string text)
    {
        // KEYEVENTF_UNICODE types each UTF-16 unit as a character, independent of the keyboard layout.
        var inputs = text.SelectMany(c => new[] { Key(c, 0), Key(c, NativeMethods.KEYEVENTF_KEYUP) }).ToArray();
        NativeMethods.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(NativeMethods.INPUT)));
    }

    private static NativeMethods.INPUT Key(char c, uint flags) => new()
    {
        type = NativeMethods.INPUT_KEYBOARD,
        u = new NativeMethods.InputUnion { ki = new NativeMethods.KEYBDINPUT { wScan = c, dwFlags = NativeMethods.KEYEVENTF_UNICODE | flags } },
    };
}
