using System.Diagnostics;

namespace FistRunner;

/// <summary>!RUN (起動して続行) / !EXE (起動して入力待ち状態になるまで待つ)。</summary>
public static class AppLaunchCommands
{
    public static void Run(string path, string args)
    {
        Process.Start(path, args)?.Dispose();
    }

    public static void Exe(string path)
    {
        using var process = Process.Start(path);
        // Under Mono WaitForInputIdle answers false at once; the line still counts as done.
        process?.WaitForInputIdle();
    }
}
