/*
 * Parses script lines of the form "command",wait,"expect" and executes single commands against
 * shared run state. ExtractExecutable skips five header lines and drops skippable entries, and
 * GetBaseSpeedMs reads the wait of the fourth line. ParseCtmValue extracts the number of a !CTM
 * command. ExecuteCommand dispatches on a four-character prefix to mouse, launch, window, sync,
 * disk and message helpers, and sends any other string as keystrokes. ScriptExecutionContext
 * carries the target window, the five handler slots filled by !SH1–!SH5 and the stop flag that
 * !END and !IDA set.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FistRunner;

/// <summary>
/// 実行中のスクリプトが共有する状態。
/// <para>
/// ハンドラスロット (<see cref="HandlerSlots"/>) は FIST ODIN 特有の機構で、
/// 「<c>!SH1</c>～<c>!SH5</c>」コマンドで現在のフォアグラウンドウィンドウを保存し、
/// 後続コマンドの先頭に「<c>(SH1)</c>」のように書くと、フォアグラウンド依存から
/// 脱却して常に保存したウィンドウを対象にできる。
/// </para>
/// </summary>
public sealed class ScriptExecutionContext
{
    /// <summary>ウィンドウ操作の対象。</summary>
    public nint TargetHwnd { get; set; }

    /// <summary>SH1～SH5 ハンドラスロット。</summary>
    public nint[] HandlerSlots { get; } = new nint[5];

    /// <summary>スクリプトの停止フラグ。!END や !IDA で立てる。</summary>
    public bool ShouldStop { get; set; }
}

/// <summary>
/// FIST ODIN 互換スクリプトの解析と実行。
/// 解析は WinAPI 非依存で、単体テストから呼び出し可能。
/// 実行は Win32 を P/Invoke するため Windows (Designer/WinForms) でのみ動作する。
/// </summary>
public static class ScriptRunner
{
    /// <summary>
    /// 1 行を「<c>"コマンド",待ち時間,"判定語句"</c>」にパースする。<br/>
    /// 空行や形式不正の行は <c>null</c> を返す。
    /// </summary>
    public static (string Command, int WaitMs, string Expect)? ParseLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // Each field is quoted with no embedded double quotes, and the wait is digits only. The
        // pattern is anchored only at the start, so text after the third quoted field is ignored.
        // Example: "!MLC100,200",500,"OK" yields ("!MLC100,200", 500, "OK"), while a line with a
        // space after a comma or a negative wait returns null.
        var m = Regex.Match(line.Trim(), @"^""([^""]*)"",(\d+),""([^""]*)""");
        if (!m.Success) return null;
        return (m.Groups[1].Value, int.Parse(m.Groups[2].Value), m.Groups[3].Value);
    }

    /// <summary>
    /// 実行時に何もせずスルーすべき特殊コマンドか。
    /// 空のコマンド、補助記号 "-"、引数なしの <c>!MSG</c> をスルーする。
    /// </summary>
    public static bool IsSkippable(string command)
    {
        // Only the exact string "!MSG" is skipped; "!MSGhello" is kept so that its text gets
        // logged.
        if (string.IsNullOrWhiteSpace(command)) return true;
        if (command == "-") return true;
        if (command == "!MSG") return true;
        return false;
    }

    /// <summary>
    /// コマンドが現行起動ウィンドウ (<c>targetHwnd</c>) を対象にする一般コマンドか。
    /// 起動・待機・ディスク操作・スルー系特殊には適用しない。
    /// </summary>
    public static bool CommandNeedsTarget(string command)
    {
        // Lists the prefixes that do not act on the current target window. Everything else returns
        // true, including !MMV, !ICZ, !CFC and plain text to be typed. Because these are prefix
        // checks, "!RUNX" is treated like "!RUN", while the slot check accepts only digits 1–5, so
        // "!SH6" returns true.
        if (string.IsNullOrWhiteSpace(command)) return false;
        if (command == "-") return false;
        if (command.StartsWith("!RUN")) return false;
        if (command.StartsWith("!EXE")) return false;
        if (command.StartsWith("!CTM")) return false;
        if (command.StartsWith("!MSG")) return false;
        if (command.StartsWith("!MBX")) return false;
        if (Regex.IsMatch(command, @"^!SH[1-5]")) return false; // ハンドラスロット保存
        if (command.StartsWith("!GFC")) return false;          // ウィンドウ検索
        if (command.StartsWith("!WGF")) return false;
        if (command.StartsWith("!WLF")) return false;
        if (command.StartsWith("!FCK")) return false;          // ファイル存在確認
        if (command.StartsWith("!SWT")) return false;          // 対象は WM_SETTEXT 側で解決
        if (command.StartsWith("!KIL")) return false;          // ディスク操作
        if (command.StartsWith("!RMD")) return false;
        if (command.StartsWith("!MKD")) return false;
        if (command.StartsWith("!FCY")) return false;
        if (command.StartsWith("!NAM")) return false;
        if (command.StartsWith("!CHD")) return false;
        if (command.StartsWith("!CHV")) return false;
        if (command.StartsWith("!END")) return false;          // 制御フラグのみ
        if (command.StartsWith("!IDA")) return false;          // 条件付き中断
        if (command.StartsWith("!WFD")) return false;          // ディレクトリ待機
        if (command.StartsWith("!WLD")) return false;
        return true;
    }

    /// <summary>
    /// コマンドの先頭に <c>(SH1)</c>～<c>(SH5)</c> 形式のスロット接頭辞があれば
    /// {スロット ハンドル, 残りの本体} を返す。なければ targetHwnd と原文をそのまま返す。
    /// </summary>
    private static (nint Hwnd, string Body) ResolveTarget(string commandRest, ScriptExecutionContext ctx)
    {
        // A prefix such as "(SH2)" selects HandlerSlots[1] and strips five characters, so
        // "(SH2)100,50" yields slot 2's handle and the body "100,50". Without a prefix, the
        // current TargetHwnd and the full text are returned. Slots start at zero until an !SHn
        // command stores a handle.
        var m = Regex.Match(commandRest, @"^\(SH([1-5])\)");
        if (m.Success)
        {
            int idx = int.Parse(m.Groups[1].Value) - 1;
            return (ctx.HandlerSlots[idx], commandRest.Substring(m.Length));
        }
        return (ctx.TargetHwnd, commandRest);
    }

    /// <summary>
    /// FIST ODIN コマンド文字列を解釈して実行する。<br/>
    /// 対応: !MMV(移動) / !MLC(左) / !MDC(ダブル) / !MRC(右) / !MLK(待機退避) / !MLD / !MLU /
    /// !MVW(窓移動) / !MWW(窓リサイズ) / !ICZ / !OPI / !ZOO / !RUN(非同期) / !EXE(同期) /
    /// !GFC / !WGF / !WLF / !SH1～5 / !CFC / !SWT / !FCK / !MBX / !MSG / !END /
    /// !KIL / !RMD / !MKD / !FCY / !IDA / !WFD / !WLD / !CHD / !CHV / !NAM 他はテキスト送信。
    /// </summary>
    public static void ExecuteCommand(string command, ScriptExecutionContext ctx, Action<string> log)
    {
        // Branches are tested in order on the first four characters, and each argument starts
        // directly after them, so !MLC100,200 clicks at (100,200). A string that matches no
        // branch, such as one without its "!", is typed as text. Only the disk-operation branches
        // catch and log exceptions; exceptions from the other branches pass to the caller.
        if (command.StartsWith("!MMV"))
        {
            var (x, y) = ParseXY(command[4..]);
            MouseCommands.Move(x, y);
            log($"マウス移動: ({x},{y})");
        }
        else if (command.StartsWith("!MLC"))
        {
            var (x, y) = ParseXY(command[4..]);
            MouseCommands.LeftClick(x, y);
            log($"左クリック: ({x},{y})");
        }
        else if (command.StartsWith("!MDC"))
        {
            var (x, y) = ParseXY(command[4..]);
            MouseCommands.DoubleClick(x, y);
            log($"ダブルクリック: ({x},{y})");
        }
        else if (command.StartsWith("!MRC"))
        {
            var (x, y) = ParseXY(command[4..]);
            MouseCommands.RightClick(x, y);
            log($"右クリック: ({x},{y})");
        }
        else if (command.StartsWith("!MLK"))
        {
            var (x, y) = ParseXY(command[4..]);
            MouseCommands.Park(x, y);
            log($"待機エリアへ退避: ({x},{y})");
        }
        else if (command.StartsWith("!MLD"))
        {
            var (x, y) = ParseXY(command[4..]);
            MouseCommands.LeftDown(x, y);
            log($"左ボタン押下保持: ({x},{y})");
        }
        else if (command.StartsWith("!MLU"))
        {
            var (x, y) = ParseXY(command[4..]);
            MouseCommands.LeftUp(x, y);
            log($"左ボタン解放: ({x},{y})");
        }
        else if (command.StartsWith("!RUN"))
        {
            // 構文: !RUN path args — 非同期起動。引数部は最初の空白で区切る
            var rest = command[4..];
            // Arguments are split at the first space only, so "!RUNapp.exe -a -b" launches
            // "app.exe" with "-a -b". With no space, the whole remainder is the path and args is
            // empty.
            int sep = rest.IndexOf(' ');
            string path = sep < 0 ? rest : rest[..sep];
            string args = sep < 0 ? "" : rest[(sep + 1)..];
            AppLaunchCommands.Run(path, args);
            log($"!RUN 起動 (非同期): {path}" + (string.IsNullOrWhiteSpace(args) ? "" : $" 引数=「{args}」"));
        }
        else if (command.StartsWith("!EXE"))
        {
            // Unlike !RUN, the remainder is trimmed and not split, so everything after the prefix
            // is passed as the path.
            var path = command[4..].Trim();
            AppLaunchCommands.Exe(path);
            log($"!EXE 起動 (同期、起動完了待ち済): {path}");
        }
        else if (command.StartsWith("!ICZ"))
        {
            // The body after an optional (SHn) prefix is ignored here; only the resolved handle
            // matters.
            var (hwnd, _) = ResolveTarget(command[4..], ctx);
            bool ok = WindowCommands.Minimize(hwnd);
            log("!ICZ アイコン化: " + (ok ? "成功" : "失敗"));
        }
        else if (command.StartsWith("!OPI"))
        {
            var (hwnd, _) = ResolveTarget(command[4..], ctx);
            bool ok = WindowCommands.Restore(hwnd);
            log("!OPI 復元: " + (ok ? "成功" : "失敗"));
        }
        else if (command.StartsWith("!ZOO"))
        {
            var (hwnd, _) = ResolveTarget(command[4..], ctx);
            bool ok = WindowCommands.Maximize(hwnd);
            log("!ZOO 最大化: " + (ok ? "成功" : "失敗"));
        }
        else if (command.StartsWith("!MVW"))
        {
            var (hwnd, body) = ResolveTarget(command[4..], ctx);
            var (x, y) = ParseXY(body);
            bool ok = WindowCommands.Move(hwnd, x, y);
            log($"!MVW 移動 ({x},{y}): {(ok ? "成功" : "失敗")}");
        }
        else if (command.StartsWith("!MWW"))
        {
            var (hwnd, body) = ResolveTarget(command[4..], ctx);
            var (w, h) = ParseXY(body); // !MWWnnn,mmm → 幅,高さ
            bool ok = WindowCommands.Resize(hwnd, w, h);
            log($"!MWW サイズ変更 ({w}x{h}): {(ok ? "成功" : "失敗")}");
        }
        // ---- ハンドラスロット FIST ODIN 特有機構 ----
        else if (Regex.IsMatch(command, @"^!SH[1-5]$"))
        {
            // The regex requires the whole command to be !SH plus one digit from 1 to 5, so
            // command[3..] is that digit and !SH3 stores into HandlerSlots[2]. The window in the
            // foreground at this moment is saved, not TargetHwnd.
            int idx = int.Parse(command[3..]) - 1;
            var h = NativeMethods.GetForegroundWindow();
            ctx.HandlerSlots[idx] = h;
            var title = WindowHelper.GetTitle(h);
            log($"!SH{idx + 1} 現在のフォアグラウンドを保存: \"{title}\" (HWND=0x{(long)h:X})");
        }
        else if (command.StartsWith("!GFC"))
        {
            // 部分一致でウィンドウを探して前面化、以後の操作対象を切り替える
            var sub = command[4..];
            // The search text is not trimmed, so "!GFC Notepad" searches for " Notepad" including
            // the space. When nothing matches, TargetHwnd keeps its previous value.
            nint found = WindowCommands.FindByTitle(sub);
            if (found != nint.Zero)
            {
                WindowHelper.Activate(found);
                ctx.TargetHwnd = found;
                var title = WindowHelper.GetTitle(found);
                log($"!GFC \"{sub}\" でマッチ: \"{title}\" を前面化 (HWND=0x{(long)found:X})");
            }
            else
            {
                log($"!GFC \"{sub}\" に一致するウィンドウが見つかりません");
            }
        }
        else if (command.StartsWith("!WGF"))
        {
            var sub = command[4..];
            bool ok = WindowCommands.WaitForWindow(sub);
            log($"!WGF \"{sub}\" " + (ok ? "出現を確認" : "タイムアウト (30秒)"));
        }
        else if (command.StartsWith("!WLF"))
        {
            var sub = command[4..];
            bool ok = WindowCommands.WaitWhileWindow(sub);
            log($"!WLF \"{sub}\" " + (ok ? "消失を確認" : "タイムアウト (30秒、まだ存在)"));
        }
        else if (command.StartsWith("!CFC"))
        {
            // This branch checks TargetHwnd only; an (SHn) prefix is not resolved here.
            bool ok = WindowCommands.ConfirmFocus(ctx.TargetHwnd);
            log($"!CFC 切替完了確認: " + (ok ? "成功 (target が前面)" : "失敗 (現在の前面が target と異なる)"));
        }
        else if (command.StartsWith("!END"))
        {
            // Only ShouldStop is set here; this method does not skip or end anything further
            // itself.
            ctx.ShouldStop = true;
            log("!END スクリプト終了指示");
        }
        else if (command.StartsWith("!IDA"))
        {
            var path = command[4..];
            // The stop depends on existence: a present directory halts the script, while an absent
            // directory or a blank path lets it continue.
            if (SyncCommands.DirectoryExists(path))
            {
                ctx.ShouldStop = true;
                log($"!IDA \"{path}\" 既に存在 → スクリプト停止");
            }
            else
            {
                log($"!IDA \"{path}\" 不在 → 続行");
            }
        }
        else if (command.StartsWith("!WFD"))
        {
            var path = command[4..];
            bool ok = SyncCommands.WaitForDirectory(path);
            log($"!WFD \"{path}\" " + (ok ? "作成を確認" : "タイムアウト (30秒)"));
        }
        else if (command.StartsWith("!WLD"))
        {
            var path = command[4..];
            bool ok = SyncCommands.WaitWhileDirectory(path);
            log($"!WLD \"{path}\" " + (ok ? "消失を確認" : "タイムアウト (30秒、まだ存在)"));
        }
        else if (command.StartsWith("!MBX"))
        {
            var msg = command[4..];
            // MessageBox.Show is modal, so execution blocks here until the operator presses OK.
            MessageBox.Show(msg, "!MBX オペレータ応答待ち", MessageBoxButtons.OK, MessageBoxIcon.Information);
            log($"!MBX 表示: \"{msg}\" (OK 押下で続行)");
        }
        else if (command.StartsWith("!MSG"))
        {
            // 実行ログへのメッセージ出力のみ
            var msg = command[4..];
            log("━━ !MSG ━━ " + msg);
        }
        else if (command.StartsWith("!KIL"))
        {
            var pattern = command[4..];
            try
            {
                // Each disk operation catches its own exception and logs the message, so a failed
                // deletion, copy or rename does not propagate out of ExecuteCommand.
                int n = BatchCommands.DeleteFiles(pattern, log);
                log($"!KIL ファイル削除 \"{pattern}\": {n} 件");
            }
            catch (Exception ex) { log("!KIL エラー: " + ex.Message); }
        }
        else if (command.StartsWith("!RMD"))
        {
            var p = command[4..];
            try { BatchCommands.RemoveDirectory(p); log($"!RMD ディレクトリ削除 \"{p}\""); }
            catch (Exception ex) { log("!RMD エラー: " + ex.Message); }
        }
        else if (command.StartsWith("!MKD"))
        {
            var p = command[4..];
            try { BatchCommands.MakeDirectory(p); log($"!MKD ディレクトリ作成 \"{p}\""); }
            catch (Exception ex) { log("!MKD エラー: " + ex.Message); }
        }
        else if (command.StartsWith("!FCY"))
        {
            var args = command[4..];
            var comma = args.IndexOf(',');
            // Only the first comma separates the two paths: "!FCYa.txt,b,c.txt" copies "a.txt" to
            // "b,c.txt". With no comma, an error is logged and the method returns.
            if (comma < 0) { log("!FCY エラー: from,to の形式が不正"); return; }
            var from = args[..comma];
            var to = args[(comma + 1)..];
            try { BatchCommands.CopyFile(from, to); log($"!FCY コピー \"{from}\" → \"{to}\""); }
            catch (Exception ex) { log("!FCY エラー: " + ex.Message); }
        }
        else if (command.StartsWith("!NAM"))
        {
            var args = command[4..];
            var comma = args.IndexOf(',');
            if (comma < 0) { log("!NAM エラー: old,new の形式が不正"); return; }
            var oldName = args[..comma];
            var newName = args[(comma + 1)..];
            try { BatchCommands.RenameFile(oldName, newName); log($"!NAM 名前変更 \"{oldName}\" → \"{newName}\""); }
            catch (Exception ex) { log("!NAM エラー: " + ex.Message); }
        }
        else if (command.StartsWith("!CHD"))
        {
            var path = command[4..];
            try { BatchCommands.ChangeDirectory(path); log($"!CHD カレントディレクトリ変更: \"{path}\""); }
            catch (Exception ex) { log("!CHD エラー: " + ex.Message); }
        }
        else if (command.StartsWith("!CHV"))
        {
            var drive = command[4..];
            // ToUpper affects only the logged text; the drive string is passed to ChangeDrive as
            // written.
            try { BatchCommands.ChangeDrive(drive); log($"!CHV カレントドライブ変更: {drive.ToUpper()}:"); }
            catch (Exception ex) { log("!CHV エラー: " + ex.Message); }
        }
        else if (command.StartsWith("!FCK"))
        {
            var path = command[4..];
            // A missing file produces only a warning dialog and a log entry. ShouldStop is left
            // unchanged, so the script continues.
            if (!System.IO.File.Exists(path))
            {
                MessageBox.Show("ファイルが見つかりません:\n" + path, "!FCK ファイルチェック",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                log($"!FCK \"{path}\" 不在 (ダイアログ表示)");
            }
            else log($"!FCK \"{path}\" 存在確認");
        }
        else if (command.StartsWith("!SWT"))
        {
            // 操作対象ウィンドウのタイトルバーを WM_SETTEXT で書き換える。
            // 行頭 (SHn) の接頭辞があればそのスロットを対象にする。
            var rest = command[4..];
            // This branch matches the (SHn) prefix itself instead of calling ResolveTarget, and
            // captures the rest as the new title: "!SWT(SH1)Build" gives slot 1's window the title
            // "Build".
            var m = Regex.Match(rest, @"^\(SH([1-5])\)(.*)");
            if (m.Success)
            {
                int idx = int.Parse(m.Groups[1].Value) - 1;
                string newTitle = m.Groups[2].Value;
                bool ok = WindowCommands.SetTitle(ctx.HandlerSlots[idx], newTitle);
                log($"!SWT(SH{idx + 1}) タイトル変更 → \"{newTitle}\": {(ok ? "成功" : "失敗")}");
            }
            else
            {
                bool ok = WindowCommands.SetTitle(ctx.TargetHwnd, rest);
                log($"!SWT タイトル変更 → \"{rest}\": {(ok ? "成功" : "失敗")}");
            }
        }
        else
        {
            KeyboardCommands.Send(command);
            log($"文字列送信: {command}");
        }
    }

    /// <summary>"x,y" などの引数から x, y を取り出す。不正値は 0 にする。</summary>
    private static (int X, int Y) ParseXY(string args)
    {
        // Only the first two comma-separated parts are read, and a failed TryParse leaves 0. So
        // "10,x" gives (10,0), "10,20,30" gives (10,20), and "10" with no comma gives (0,0).
        var parts = args.Split(',');
        if (parts.Length < 2) return (0, 0);
        int.TryParse(parts[0].Trim(), out int x);
        int.TryParse(parts[1].Trim(), out int y);
        return (x, y);
    }

    /// <summary>
    /// スクリプト全文を行ごとにパースし、特殊コマンドを除いた
    /// 実行対象項目 {Command, WaitMs, Expect} の列を返す。
    /// </summary>
    public static List<(string Command, int WaitMs, string Expect)> ExtractExecutable(string scriptText)
    {
        var result = new List<(string, int, string)>();
        // Splitting on both "\r\n" and "\n" accepts either line ending. Empty lines remain in the
        // array and ParseLine rejects them.
        var lines = scriptText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        for (int i = 5; i < lines.Length; i++) // 先頭5行は読み飛ばす
        {
            var p = ParseLine(lines[i]);
            // Entries keep their script order. Unparsable lines and skippable commands such as "-"
            // or a bare "!MSG" are dropped without any log.
            if (p is { } item && !IsSkippable(item.Command)) result.Add(item);
        }
        return result;
    }

    /// <summary>
    /// スクリプト 4 行目の待ち時間を基本スピード (ミリ秒) として返す。
    /// 取得できなければ <paramref name="fallback"/> ミリ秒を返す。
    /// </summary>
    public static int GetBaseSpeedMs(string scriptText, int fallback = 4000)
    {
        var lines = scriptText.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        // Index 3 is the fourth line, and it need not be executable: "-",2500,"" still returns
        // 2500. Fewer than four lines, or a malformed fourth line, return fallback, which is 4000
        // by default.
        if (lines.Length < 4) return fallback;
        var p = ParseLine(lines[3]);
        return p is { } item ? item.WaitMs : fallback;
    }

    /// <summary>
    /// <c>!CTMn</c> コマンドの n を返す。該当しなければ null。
    /// </summary>
    public static int? ParseCtmValue(string command)
    {
        // The number may follow the prefix directly or after whitespace, so "!CTM 10" returns 10.
        // "!CTM", "!CTMx" or a value beyond int range return null.
        if (!command.StartsWith("!CTM")) return null;
        if (!int.TryParse(command[4..].Trim(), out int n)) return null;
        return n;
    }
}
