namespace FistRunner;

/// <summary>!KIL / !RMD / !MKD / !FCY / !NAM / !CHD / !CHV のファイル・ディレクトリ操作。失敗は例外で呼び出し元へ返す。</summary>
public static class BatchCommands
{
    /// <summary>ワイルドカード (例: C:\work\*.txt) に一致するファイルを削除し、件数を返す。</summary>
    public static int DeleteFiles(string pattern, Action<string> log)
    {
        var dir = Path.GetDirectoryName(pattern);
        var files = Directory.GetFiles(string.IsNullOrEmpty(dir) ? "." : dir, Path.GetFileName(pattern));
        foreach (var f in files)
        {
            File.Delete(f);
            log($"  削除: {f}");
        }
        return files.Length;
    }

    /// <summary>空のディレクトリを削除する (RMDIR と同じく、中身があれば失敗)。</summary>
    public static void RemoveDirectory(string path) => Directory.Delete(path);

    public static void MakeDirectory(string path) => Directory.CreateDirectory(path);

    /// <summary>コピー。コピー先が既にあれば上書きする (COPY と同じ)。</summary>
    public static void CopyFile(string from, string to) => File.Copy(from, to, overwrite: true);

    /// <summary>名前変更。新しい名前がファイル名だけなら元と同じフォルダに置く (REN と同じ)。</summary>
    public static void RenameFile(string oldName, string newName)
    {
        File.Move(oldName, Path.Combine(Path.GetDirectoryName(oldName) ?? "", newName));
    }

    public static void ChangeDirectory(string path) => Directory.SetCurrentDirectory(path);

    /// <summary>カレントドライブを変更する (例: "D")。</summary>
    public static void ChangeDrive(string drive) => Directory.SetCurrentDirectory(drive.Trim() + ":");
}
