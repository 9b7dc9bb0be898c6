namespace FistRunner;

/// <summary>
/// !WFD / !WLD / !IDA ― バッチ (FIST ODIN) の同期・流れ制御系の最小実装。<br/>
/// ディレクトリが現れる・消えるまで待つ (排他制御、ダウンロード完了検出など)、
/// ディレクトリの有無で中断する条件に使う。UI は持たない。
/// </summary>
public static class SyncCommands
{
    /// <summary>
    /// path が指すディレクトリが存在するかを返す。null や空白はfalse（存在しないもの扱い）。
    /// </summary>
    public static bool DirectoryExists(string path)
    {
        // Null or blank paths count as absent, so !IDA continues instead of throwing.
        if (string.IsNullOrWhiteSpace(path)) return false;
        return Directory.Exists(path);
    }

    /// <summary>
    /// path が指すディレクトリが現れるまでポーリングで待つ。タイムアウト(timeoutMs)に達したら false。
    /// </summary>
    public static bool WaitForDirectory(string path, int timeoutMs = 30000)
    {
        // Differences of TickCount stay correct across its wraparound because of unchecked int
        // subtraction.
        int start = Environment.TickCount;
        while (Environment.TickCount - start < timeoutMs)
        {
            if (Directory.Exists(path)) return true;
            // A 200 ms poll means detection can lag by up to that long; the thread is blocked for
            // the whole wait.
            Thread.Sleep(200);
        }
        return false;
    }

    /// <summary>
    /// path が指すディレクトリが消えるまでポーリングで待つ。タイムアウトしたら false。
    /// </summary>
    public static bool WaitWhileDirectory(string path, int timeoutMs = 30000)
    {
        int start = Environment.TickCount;
        while (Environment.TickCount - start < timeoutMs)
        {
            // A missing path counts as gone at once, so the wait returns true immediately.
            if (!Directory.Exists(path)) return true;
            Thread.Sleep(200);
        }
        return false;
    }
}
