/*
 * Runs the main window of a launcher that keeps a board of script items in columns. The board is
 * loaded from a file, saved back after each change, and shown as a grid of clickable labels. Every
 * edit changes _board, then calls Save, which writes the file and rebuilds the search hits, and
 * then RenderBoard, which throws away and rebuilds every board control from the model and the
 * current search state. Search hits are (column, item) index pairs, with -1 meaning a column
 * header, so they are rebuilt whenever the board or file changes. Clicking a label opens an editor
 * window, and its run callback hides the form, runs the script and then exits the application.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FistRunner;

/// <summary>FistRunner アプリ本体。Fist スクリプトを保存し、クリックで即時実行する。</summary>
public class MainForm : Form
{
    /// <summary>
    /// Shown in the window title and in the version dialog.
    /// </summary>
    public const string Version = "2026-v001.02";

    /// <summary>
    /// The same instance is passed to the registration dialog, and IsRegistered is read on it again
    /// after the dialog closes, so the dialog's registration shows up here.
    /// </summary>
    private LicenseState _licenseState;
    /// <summary>
    /// Holds window geometry, recent files and the last opened path; SaveCurrentLayout calls its
    /// Save when the form closes.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// The board model that every handler changes in place; FileNew and OpenFile replace it, and
    /// all search-hit indexes point into it.
    /// </summary>
    private RunnerBoard _board;
    /// <summary>
    /// Target of every Save; FileNew, OpenFile and FileSaveAs change it before the next load or
    /// save.
    /// </summary>
    private string _currentFilePath;
    /// <summary>
    /// Scrollable host whose only child is the grid that RenderBoard rebuilds each time.
    /// </summary>
    private Panel _boardPanel;
    /// <summary>
    /// One owner-drawn tooltip shared by all script labels; RenderBoard calls RemoveAll on it
    /// before disposing the old labels.
    /// </summary>
    private readonly ToolTip _previewTooltip;

    /// <summary>マウスオーバー時プレビューの行数上限。</summary>
    private const int PreviewMaxLines = 20;
    /// <summary>マウスオーバー時プレビューの文字数上限。長大スクリプトでも切り詰めて表示する。</summary>
    private const int PreviewMaxChars = 1500;

    /// <summary>
    /// The order matters: settings come before the board path, and the board is loaded before
    /// BuildLayout because the menu reads _board.ShowGridLines.
    /// </summary>
    public MainForm()
    {
        // Created first because BuildLayout adds it and RenderBoard fills it.
        _boardPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        _previewTooltip = new ToolTip
        {
            AutoPopDelay = 30000,   // 30 秒まで表示(長い文章を読めるよう)
            InitialDelay = 500,     // 0.5 秒で出す(早め)
            ReshowDelay = 100,
            ShowAlways = true,
            OwnerDraw = true,       // OwnerDraw で等幅フォントで描画
        };
        // Settings supply the initial board path and the window geometry used below.
        _settings = AppSettings.Load();
        _licenseState = LicenseState.LoadOrInitialize();
        // 起動直後のトライアル掲示チェックは Shown で(コンストラクタ完了後に走るよう遅延)
        Shown += (_, _) => CheckLicenseOnStartup();
        // The path decides which board file is loaded and becomes the target of later saves.
        _currentFilePath = _settings.ResolveInitialBoardPath();
        _board = AppSettings.LoadBoard(_currentFilePath);
        // The starting file is put in the recent list right away, so the File menu shows it as
        // current.
        _settings.AddToRecent(_currentFilePath);

        // Without Manual the system picks the position and the saved one is lost.
        StartPosition = FormStartPosition.Manual;
        // Bounds are set before the maximized state, so they remain the normal-state bounds.
        Width = _settings.WindowWidth;
        Height = _settings.WindowHeight;
        Left = _settings.WindowLeft;
        Top = _settings.WindowTop;
        if (_settings.WindowMaximized) WindowState = FormWindowState.Maximized;

        // Builds the search bar and menu; the grid-lines menu item reads the board loaded above.
        BuildLayout();
        UpdateTitle();
        RenderBoard();

        // Closing stores the geometry, settings and the board.
        FormClosing += (_, _) => SaveCurrentLayout();

        // ToolTip 描画ハンドラを 1 回だけ登録
        _previewTooltip.Popup += PreviewTooltip_Popup;
        _previewTooltip.Draw += PreviewTooltip_Draw;
    }

    /// <summary>
    /// Because the tooltip is owner-drawn with PreviewFont, its size is measured here with that
    /// same font, so the text drawn in PreviewTooltip_Draw fits. For example, text measuring
    /// 200×150 gives a 218×164 tooltip.
    /// </summary>
    private void PreviewTooltip_Popup(object? sender, PopupEventArgs e)
    {
        var text = _previewTooltip.GetToolTip(e.AssociatedControl);
        // With no text the default size is left alone.
        if (string.IsNullOrEmpty(text)) return;

        // 描画時と同じフォントで計測する
        var size = TextRenderer.MeasureText(text, PreviewFont);
        // 左右に 8px、上下に 6px の余白を入れる
        e.ToolTipSize = new Size(size.Width + 18, size.Height + 14);
    }

    /// <summary>
    /// Paints a pale yellow background, a gray border and the text inset 8 px horizontally and 6 px
    /// vertically. NoPrefix keeps '&amp;' characters in scripts literal instead of turning them
    /// into mnemonic underlines.
    /// </summary>
    private void PreviewTooltip_Draw(object? sender, DrawToolTipEventArgs e)
    {
        // 背景と枠線
        using (var bg = new SolidBrush(Color.FromArgb(255, 252, 220))) e.Graphics.FillRectangle(bg, e.Bounds);
        // Width and height are reduced by one because DrawRectangle draws the right and bottom
        // edges at X+Width and Y+Height, which would fall outside the bounds.
        using (var pen = new Pen(Color.Gray)) e.Graphics.DrawRectangle(pen, new Rectangle(e.Bounds.X, e.Bounds.Y, e.Bounds.Width - 1, e.Bounds.Height - 1));
        // テキスト
        TextRenderer.DrawText(e.Graphics, e.ToolTipText, PreviewFont, new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 6, e.Bounds.Width - 16, e.Bounds.Height - 12), Color.Black, TextFormatFlags.NoPrefix);
    }

    /// <summary>プレビュー用 Font(等幅で記号を確実に出す)。</summary>
    private static readonly Font PreviewFont = new("Consolas", 9.5f);

    /// <summary>スクリプト本文の先頭 PreviewMaxLines 行 + 行数・文字数情報 (上限に切り詰める)。</summary>
    private static string? BuildPreviewText(RunnerItem item)
    {
        // A null result means BuildScriptLabel sets no tooltip for this label.
        if (string.IsNullOrEmpty(item.Script)) return null;

        // CRLF is replaced before lone CR; in the other order, each CRLF would turn into two line
        // breaks and double the line count.
        var lines = item.Script.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
        // A trailing newline counts as an extra empty line, so "a\nb\n" gives 3.
        var totalLines = lines.Length;
        var totalChars = item.Script.Length;

        // The first PreviewMaxLines lines are taken before the character limit is applied.
        var head = string.Join("\n", lines.Take(PreviewMaxLines));
        bool lineCut = false;
        // The character limit can cut even a short script. For example, 10 lines of 200 characters
        // join to 2009 characters, which are clipped to 1500, so the footer appears even though 10
        // ≤ 20.
        if (head.Length > PreviewMaxChars)
        {
            head = head.Substring(0, PreviewMaxChars);
            lineCut = true;
        }

        var result = head;
        // The footer reports the totals of the whole script, and totalChars is the raw length
        // including any CR characters.
        if (totalLines > PreviewMaxLines || lineCut)
        {
            result += $"\n\n... (全 {totalLines} 行 / {totalChars} 文字)";
        }
        return result;
    }

    // ───── 保存 ─────
    private void Save()
    {
        // Writes the board to _currentFilePath and then refreshes the search hits against the
        // changed board.
        AppSettings.SaveBoard(_board, _currentFilePath);
        // 検索ヒットが残っていると、ファイル操作後の検索カーソルが古くなるのを防ぐ
        RebuildSearchHitsPreservingCursor();
    }

    /// <summary>再構築後、ヒット対象の同一性 (カラム/アイテム参照) を保ちカーソル位置も再現。</summary>
    private void RebuildSearchHitsPreservingCursor()
    {
        // The object under the cursor is captured before rebuilding because moves and deletes
        // shift indexes. For example, if the cursor is on item 3 and that item is moved to the
        // top, the search below finds the same instance at its new position and the cursor follows
        // it.
        object? cursorTarget = null;
        if (_searchCurrentIdx >= 0 && _searchCurrentIdx < _searchHits.Count)
        {
            var (c, i) = _searchHits[_searchCurrentIdx];
            // Bounds are checked because the board may have shrunk since the hits were built; a
            // vanished target leaves the cursor where the rebuild puts it.
            if (c < _board.Columns.Count) cursorTarget = i < 0 ? _board.Columns[c] : (_board.Columns[c].Items.Count > i ? _board.Columns[c].Items[i] : null);
        }
        // The rebuild resets the cursor to the first hit, or to -1; the loop below restores it
        // when the target is still a hit.
        RebuildSearchHits();
        if (cursorTarget != null)
        {
            for (int n = 0; n < _searchHits.Count; n++)
            {
                var (c, i) = _searchHits[n];
                object target = i < 0 ? _board.Columns[c] : _board.Columns[c].Items[i];
                // The comparison is by reference, so only the same column or item instance
                // matches.
                if (target == cursorTarget)
                {
                    _searchCurrentIdx = n;
                    UpdateSearchStatus();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Builds the title from the file name, a default marker when the path equals the default path
    /// ignoring case, and the remaining trial days while the user is unregistered and the trial has
    /// not expired.
    /// </summary>
    private void UpdateTitle()
    {
        var name = Path.GetFileName(_currentFilePath);
        var def = string.Equals(_currentFilePath, AppSettings.DefaultBoardPath, StringComparison.OrdinalIgnoreCase) ? "  (既定)" : "";
        var trial = "";
        if (_licenseState != null && !_licenseState.IsRegistered && !_licenseState.IsTrialExpired)
            trial = $"  [トライアル残り {_licenseState.TrialDaysRemaining} 日]";
        Text = $"{name}{def} — FistRunner {Version}{trial}";
    }

    // ───── ライセンス ─────

    /// <summary>起動時: 未登録かつトライアル期限切れの場合はダイアログを強制表示する。</summary>
    private void CheckLicenseOnStartup()
    {
        // Registered users and users still inside the trial see nothing; only an expired,
        // unregistered state reaches the warning and the forced dialog.
        if (_licenseState.IsRegistered) return;
        if (!_licenseState.IsTrialExpired) return;  // 期間内ならサイレント

        // 期限切れ → ライセンス入力ダイアログを出す。
        // 登録せずに閉じた場合はアプリを終了する。
        MessageBox.Show(this,
            $"トライアル期間 ({14} 日) が終了しています。\n\n" +
            "継続してご利用いただくには、ライセンスキーの登録が必要です。",
            "ライセンス登録のお願い",
            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        ForceLicenseDialogUntilRegisteredOrExit();
    }

    /// <summary>登録ダイアログを表示する。登録に成功しなければアプリを終了する。</summary>
    private void ForceLicenseDialogUntilRegisteredOrExit()
    {
        using var dlg = new LicenseRegistrationDialog(_licenseState);
        // Both checks must pass, so closing the dialog with OK but without registering still ends
        // the application.
        if (dlg.ShowDialog(this) != DialogResult.OK || !_licenseState.IsRegistered)
        {
            // Return skips the title update after the exit request.
            Application.Exit();
            return;
        }
        UpdateTitle();
    }

    /// <summary>メニューから呼ぶ手動登録ダイアログ。</summary>
    private void ShowLicenseDialog()
    {
        // The dialog result is ignored; the title is refreshed anyway, so a successful
        // registration removes the trial text.
        using var dlg = new LicenseRegistrationDialog(_licenseState);
        dlg.ShowDialog(this);
        UpdateTitle();
    }

    // ───── 検索バー (上部固定) ─────
    private Panel? _searchPanel;
    /// <summary>
    /// The search controls are nullable because BuildSearchBar creates them, not the constructor;
    /// the methods that use them check for null.
    /// </summary>
    private TextBox? _searchTextBox;
    private Label? _searchStatusLabel;
    private Button? _searchPrevBtn;
    private Button? _searchNextBtn;
    private Button? _searchClearBtn;

    /// <summary>実際に適用する検索文字列。</summary>
    private string _searchQuery = "";

    /// <summary>ヒットした位置を (カラム, アイテム or ヘッダー(-1)) の Tuple で保持する。</summary>
    private readonly List<(int column, int item)> _searchHits = new();

    /// <summary>現在フォーカスの位置 (_searchHits 内のインデックス)。-1 はヒットなし。</summary>
    private int _searchCurrentIdx = -1;

    /// <summary>
    /// The Fill panel is added before the top-docked bars, so the bars take their space first and
    /// the board fills the rest; the menu, added last, sits above the search bar.
    /// </summary>
    private void BuildLayout()
    {
        Controls.Add(_boardPanel);

        // 検索バー(上部)を先に作り、その後にメニューを追加する。
        BuildSearchBar();

        var menu = BuildMenuStrip();
        Controls.Add(menu);
        MainMenuStrip = menu;
        // KeyPreview lets MainForm_KeyDown see Ctrl+F, F3 and Esc even while a child control has
        // focus.
        KeyPreview = true;
        KeyDown += MainForm_KeyDown;
    }

    /// <summary>検索バーを構築。パネルにコントロールを追加して後で表示/非表示可能。</summary>
    private void BuildSearchBar()
    {
        // Child controls are placed at fixed pixel positions inside this 36 px strip.
        _searchPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 36,
            Padding = new Padding(8, 4, 8, 4),
            BackColor = Color.FromArgb(255, 252, 220),
            Visible = true,
        };

        var lbl = new Label
        {
            Text = "🔍 検索:",
            AutoSize = true,
            Location = new Point(6, 8),
            Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold),
        };

        _searchTextBox = new TextBox
        {
            Location = new Point(72, 6),
            Width = 280,
            Font = new Font("Yu Gothic UI", 10f),
        };
        // Every keystroke rebuilds the hits and redraws the whole board.
        _searchTextBox.TextChanged += (_, _) => OnSearchTextChanged();
        _searchTextBox.KeyDown += SearchTextBox_KeyDown;

        // The buttons start disabled; UpdateSearchStatus enables them to match the query and the
        // hit count.
        _searchClearBtn = new Button { Text = "✕ クリア", Location = new Point(358, 4), Width = 80, Height = 26, Enabled = false };
        _searchClearBtn.Click += (_, _) => ClearSearch();

        _searchPrevBtn = new Button { Text = "↑ 前へ", Location = new Point(442, 4), Width = 70, Height = 26, Enabled = false };
        _searchPrevBtn.Click += (_, _) => MoveSearchCursor(-1);
        _searchNextBtn = new Button { Text = "↓ 次へ", Location = new Point(516, 4), Width = 70, Height = 26, Enabled = false };
        _searchNextBtn.Click += (_, _) => MoveSearchCursor(1);

        _searchStatusLabel = new Label
        {
            Text = "",
            AutoSize = true,
            Location = new Point(596, 8),
            ForeColor = Color.DimGray,
            Font = new Font("Yu Gothic UI", 9f),
        };

        var helpLabel = new Label
        {
            Text = "対象: スクリプト名 + カラム見出し  (Enter / Shift+Enter で前後、Esc でクリア、Ctrl+F でフォーカス)",
            AutoSize = true,
            Location = new Point(722, 8),
            ForeColor = Color.DimGray,
            Font = new Font("Yu Gothic UI", 8f, FontStyle.Italic),
        };

        // The help label lists the keys handled by SearchTextBox_KeyDown and MainForm_KeyDown.
        _searchPanel.Controls.AddRange(new Control[] { lbl, _searchTextBox, _searchPrevBtn, _searchNextBtn, _searchClearBtn, _searchStatusLabel, helpLabel });
        Controls.Add(_searchPanel);
    }

    /// <summary>検索バーにフォーカス。</summary>
    private void FocusSearchBox()
    {
        // SelectAll makes the next typed text replace the old query.
        if (_searchTextBox == null) return;
        _searchTextBox.Focus();
        _searchTextBox.SelectAll();
    }

    /// <summary>
    /// If the box held text, setting Text raises TextChanged, which already rebuilds the hits for
    /// the empty query and redraws; the lines after that reset the state and redraw again.
    /// </summary>
    private void ClearSearch()
    {
        if (_searchTextBox == null) return;
        _searchQuery = "";
        _searchTextBox.Text = "";
        _searchHits.Clear();
        _searchCurrentIdx = -1;
        RenderBoard();
        // Moving focus to the board takes keyboard input out of the search box.
        _boardPanel.Focus();
    }

    /// <summary>検索文字列がキー入力で変わったときに呼ばれる(連動して即時更新)。</summary>
    private void OnSearchTextChanged()
    {
        // The query is copied from the box, so _searchQuery always matches what is typed.
        _searchQuery = _searchTextBox?.Text ?? "";
        RebuildSearchHits();
        RenderBoard();
    }

    /// <summary>現在の検索文字列に対するヒット一覧を再構築する。マッチは「スクリプト名(Item.Label)」または「カラム見出し(Header)」の部分一致(大小文字無視)。</summary>
    private void RebuildSearchHits()
    {
        // Hits are ordered by column, each header before its items and items in list order;
        // MoveSearchCursor and the "n / m" status follow this order.
        _searchHits.Clear();
        if (string.IsNullOrEmpty(_searchQuery))
        {
            _searchCurrentIdx = -1;
            UpdateSearchStatus();
            return;
        }
        var q = _searchQuery;
        // Both bounds are needed: columns kept in the list beyond ColumnCount are not drawn, so
        // they are not searched either.
        for (int c = 0; c < _board.Columns.Count && c < _board.ColumnCount; c++)
        {
            var col = _board.Columns[c];
            // カラム見出し
            if (!string.IsNullOrEmpty(col.Header) && col.Header.Contains(q, StringComparison.OrdinalIgnoreCase))
                _searchHits.Add((c, -1));
            // アイテム(スクリプト名/ラベル)
            for (int i = 0; i < col.Items.Count; i++)
            {
                var item = col.Items[i];
                if (!string.IsNullOrEmpty(item.Label) && item.Label.Contains(q, StringComparison.OrdinalIgnoreCase))
                    _searchHits.Add((c, i));
            }
        }
        // Any rebuild puts the cursor on the first hit.
        _searchCurrentIdx = _searchHits.Count > 0 ? 0 : -1;
        UpdateSearchStatus();
    }

    /// <summary>
    /// Shows the position as, for example, "2 / 5 件", shows "0 件" in red when nothing matches, and
    /// clears the label for an empty query.
    /// </summary>
    private void UpdateSearchStatus()
    {
        if (_searchStatusLabel == null) return;
        if (string.IsNullOrEmpty(_searchQuery))
        {
            _searchStatusLabel.Text = "";
        }
        else if (_searchHits.Count == 0)
        {
            _searchStatusLabel.Text = "0 件";
            _searchStatusLabel.ForeColor = Color.Firebrick;
        }
        else
        {
            _searchStatusLabel.Text = $"{_searchCurrentIdx + 1} / {_searchHits.Count} 件";
            _searchStatusLabel.ForeColor = Color.DimGray;
        }
        // Previous and Next are enabled only with two or more hits, since a single hit has nowhere
        // to move.
        bool hasHits = _searchHits.Count >= 2;
        if (_searchPrevBtn != null) _searchPrevBtn.Enabled = hasHits;
        if (_searchNextBtn != null) _searchNextBtn.Enabled = hasHits;
        if (_searchClearBtn != null) _searchClearBtn.Enabled = !string.IsNullOrEmpty(_searchQuery);
    }

    private void MoveSearchCursor(int direction)
    {
        if (_searchHits.Count == 0) return;
        // Wraps in both directions. C# % can return a negative value, so the count is added before
        // the second modulo; with the cursor at 0, a direction of -1 and 5 hits, this gives (-1 +
        // 5) % 5 = 4.
        _searchCurrentIdx = ((_searchCurrentIdx + direction) % _searchHits.Count + _searchHits.Count) % _searchHits.Count;
        UpdateSearchStatus();
        RenderBoard();
    }

    /// <summary>
    /// Esc clears the search, Enter moves forward and Shift+Enter moves back; F3 and Shift+F3 do
    /// the same.
    /// </summary>
    private void SearchTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            ClearSearch();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Enter)
        {
            MoveSearchCursor(e.Shift ? -1 : 1);
            e.Handled = true;
            // SuppressKeyPress keeps the Enter key press from reaching the single-line text box.
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.F3)
        {
            MoveSearchCursor(e.Shift ? -1 : 1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Form-wide shortcuts; Esc clears only when a query is active, so other Esc presses pass
    /// through.
    /// </summary>
    private void MainForm_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Control && e.KeyCode == Keys.F)
        {
            FocusSearchBox();
            e.Handled = true;
            e.SuppressKeyPress = true;
        }
        else if (e.KeyCode == Keys.F3)
        {
            MoveSearchCursor(e.Shift ? -1 : 1);
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape && !string.IsNullOrEmpty(_searchQuery))
        {
            ClearSearch();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Builds the File, Edit, View, Help and license menus; every handler works on the current
    /// _board and _currentFilePath when it runs.
    /// </summary>
    private MenuStrip BuildMenuStrip()
    {
        var menu = new MenuStrip { Dock = DockStyle.Top };
        menu.BackColor = Color.FromArgb(240, 244, 248);
        menu.Font = new Font("Yu Gothic UI", 9f);

        // ───── ファイル ─────
        var fileMenu = new ToolStripMenuItem("ファイル(&F)");
        var newItem = new ToolStripMenuItem("新規(&N)") { ShortcutKeys = Keys.Control | Keys.N };
        newItem.Click += (_, _) => FileNew();
        fileMenu.DropDownItems.Add(newItem);

        var openItem = new ToolStripMenuItem("スクリプト集を開く(&O)...") { ShortcutKeys = Keys.Control | Keys.O };
        openItem.Click += (_, _) => FileOpen();
        fileMenu.DropDownItems.Add(openItem);

        var saveItem = new ToolStripMenuItem("スクリプト集を保存(&S)") { ShortcutKeys = Keys.Control | Keys.S };
        saveItem.Click += (_, _) => FileSave();
        fileMenu.DropDownItems.Add(saveItem);

        var saveAsItem = new ToolStripMenuItem("名前を付けて保存(&A)...") { ShortcutKeys = Keys.Control | Keys.Shift | Keys.S };
        saveAsItem.Click += (_, _) => FileSaveAs();
        fileMenu.DropDownItems.Add(saveAsItem);

        fileMenu.DropDownItems.Add(new ToolStripSeparator());

        var recentMenu = new ToolStripMenuItem("最近使ったスクリプト集(&R)");
        fileMenu.DropDownItems.Add(recentMenu);

        fileMenu.DropDownItems.Add(new ToolStripSeparator());

        // Ctrl+PageUp and Ctrl+PageDown step through the .fistrun files in the current folder,
        // sorted by name.
        var prevItem = new ToolStripMenuItem("前のパネル(&P)") { ShortcutKeys = Keys.Control | Keys.PageUp };
        prevItem.Click += (_, _) => SwitchToAdjacentByFilename(-1);
        fileMenu.DropDownItems.Add(prevItem);
        var nextItem = new ToolStripMenuItem("次のパネル(&E)") { ShortcutKeys = Keys.Control | Keys.PageDown };
        nextItem.Click += (_, _) => SwitchToAdjacentByFilename(+1);
        fileMenu.DropDownItems.Add(nextItem);

        fileMenu.DropDownItems.Add(new ToolStripSeparator());

        var openFolderItem = new ToolStripMenuItem("保存先フォルダを開く(&L)");
        openFolderItem.Click += (_, _) => OpenContainingFolder();
        fileMenu.DropDownItems.Add(openFolderItem);

        fileMenu.DropDownItems.Add(new ToolStripSeparator());

        var exitItem = new ToolStripMenuItem("終了(&X)") { ShortcutKeys = Keys.Alt | Keys.F4 };
        exitItem.Click += (_, _) => Close();
        fileMenu.DropDownItems.Add(exitItem);

        // The recent submenu is rebuilt each time the File menu opens, so it shows the current
        // list and the current file's check mark.
        fileMenu.DropDownOpening += (_, _) => RebuildRecentMenu(recentMenu);
        menu.Items.Add(fileMenu);

        // ───── 編集 ─────
        var editMenu = new ToolStripMenuItem("編集(&E)");

        var setHeaderItem = new ToolStripMenuItem("カラム見出しを設定(&H)...");
        setHeaderItem.Click += (_, _) => PromptSetColumnHeader();
        editMenu.DropDownItems.Add(setHeaderItem);

        var addScriptItem = new ToolStripMenuItem("スクリプト追加(&L)...");
        addScriptItem.Click += (_, _) => PromptAddScript();
        editMenu.DropDownItems.Add(addScriptItem);

        editMenu.DropDownItems.Add(new ToolStripSeparator());

        var tipItem = new ToolStripMenuItem("(右クリックで既存項目を編集/廃止化/削除)") { Enabled = false };
        editMenu.DropDownItems.Add(tipItem);

        menu.Items.Add(editMenu);

        // ───── 表示 ─────
        var viewMenu = new ToolStripMenuItem("表示(&V)");

        var bgItem = new ToolStripMenuItem("背景色を変更(&B)...");
        bgItem.Click += (_, _) => ChangeBackgroundColor();
        viewMenu.DropDownItems.Add(bgItem);

        var colCountItem = new ToolStripMenuItem("カラム数を設定(&C)...");
        colCountItem.Click += (_, _) => ChangeColumnCount();
        viewMenu.DropDownItems.Add(colCountItem);

        var colWidthItem = new ToolStripMenuItem("カラム幅を設定(&W)...");
        colWidthItem.Click += (_, _) => ChangeColumnWidth();
        viewMenu.DropDownItems.Add(colWidthItem);

        viewMenu.DropDownItems.Add(new ToolStripSeparator());

        var gridLinesItem = new ToolStripMenuItem("カラム間の区切り線を表示(&G)")
        {
            CheckOnClick = true,
            Checked = _board.ShowGridLines,
        };
        // Toggling saves the setting into the board file and redraws with or without cell borders.
        gridLinesItem.CheckedChanged += (_, _) =>
        {
            _board.ShowGridLines = gridLinesItem.Checked;
            Save();
            RenderBoard();
        };
        // Syncs the check mark because opening another file replaces _board; when the value
        // differs, CheckedChanged fires and writes the same value back with a save and redraw.
        viewMenu.DropDownOpening += (_, _) => gridLinesItem.Checked = _board.ShowGridLines;
        viewMenu.DropDownItems.Add(gridLinesItem);

        menu.Items.Add(viewMenu);

        // ───── ヘルプ ─────
        var helpMenu = new ToolStripMenuItem("ヘルプ(&H)");
        var aboutItem = new ToolStripMenuItem("バージョン情報(&A)...");
        aboutItem.Click += (_, _) => MessageBox.Show(this,
            $"FistRunner {Version}\n\n山田太郎による Fist スクリプト即時実行ランチャー。\nFist Studio で完成させたスクリプトをパネルに登録し、クリックで実行する。\n実行ログは Documents\\FistRunner\\yyyymmdd_hhmmss_FistRunner.log.txt に出力。\n\n.NET 9 / C# / WinForms", "バージョン情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
        helpMenu.DropDownItems.Add(aboutItem);
        menu.Items.Add(helpMenu);

        // A top-level menu entry that opens the same dialog as the startup check, without forcing
        // an exit.
        var licenseItem = new ToolStripMenuItem("ライセンス登録(&L)");
        licenseItem.Click += (_, _) => ShowLicenseDialog();
        menu.Items.Add(licenseItem);

        return menu;
    }

    // ───── ファイル操作 ─────
    /// <summary>新規ファイルを作成し、現在のファイルから切り替える。</summary>
    private void FileNew()
    {
        // The timestamp makes the name unique; if the file still exists, _2, _3 and so on are
        // appended, for example scripts_<time>_2.fistrun.
        var now = DateTime.Now.ToString("yyyy-MM-dd_HHmmss");
        var defaultPath = Path.Combine(AppSettings.DefaultDataDir, $"scripts_{now}.fistrun");
        // 既存ファイルと重複したら連番を付ける
        int seq = 2;
        while (File.Exists(defaultPath))
        {
            defaultPath = Path.Combine(AppSettings.DefaultDataDir, $"scripts_{now}_{seq}.fistrun");
            seq++;
        }

        var message =
            $"新しいスクリプト集を作成します。\n\n" +
            $"現在のファイル ({Path.GetFileName(_currentFilePath)}) は自動保存済みです。\n" +
            $"編集や廃止化は全てそのファイルに反映されています。\n\n" +
            $"新規ファイル: {defaultPath}\n" +
            $"(日時入りの新しい名前で作成するため、既存ファイルは上書きされません)\n\n" +
            $"続行しますか?";

        // Cancelling leaves the current file and board as they were.
        if (MessageBox.Show(this, message, "新規スクリプト集", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;

        _currentFilePath = defaultPath;
        // A default board is saved at once, so the new file exists on disk; Save also rebuilds the
        // search hits against the empty board.
        _board = new RunnerBoard();
        Save();  // 空のファイルとして即保存(次回起動時にも読める状態にする)
        _settings.AddToRecent(_currentFilePath);
        UpdateTitle();
        RenderBoard();
    }

    /// <summary>ファイルダイアログでスクリプト集を開く。</summary>
    private void FileOpen()
    {
        // Starts in the default data folder and offers .fistrun, .json and all files.
        using var dlg = new OpenFileDialog
        {
            Title = "FistRunner スクリプト集を開く",
            Filter = "FistRunner スクリプト集 (*.fistrun)|*.fistrun|JSON (*.json)|*.json|すべて (*.*)|*.*",
            InitialDirectory = AppSettings.DefaultDataDir,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        OpenFile(dlg.FileName);
    }

    /// <summary>指定パスのスクリプト集を開く(直接パス指定・履歴からの起動に使用)。</summary>
    private void OpenFile(string path)
    {
        // A missing file is dropped from the recent list, compared ignoring case, and the current
        // board stays loaded.
        if (!File.Exists(path))
        {
            MessageBox.Show(this, $"ファイルが見つかりません:\n{path}", "FistRunner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            return;
        }
        _currentFilePath = path;
        // Loads the board and then records the path as recent.
        _board = AppSettings.LoadBoard(_currentFilePath);
        _settings.AddToRecent(_currentFilePath);
        UpdateTitle();
        // 切り替え先のボードに対して検索をやり直す
        RebuildSearchHits();
        RenderBoard();
    }

    /// <summary>現在のファイルに保存し、タイトルに一時的に通知を出す。</summary>
    private void FileSave()
    {
        // Writes the file and shows a notice in the title for 1.5 s.
        Save();
        Text = $"{Text}   [保存しました]";
        var t = new System.Windows.Forms.Timer { Interval = 1500 };
        // The timer rebuilds the title and disposes itself after 1.5 s, so a second save or a
        // file opened in the meantime does not bring back an older title.
        t.Tick += (_, _) => { UpdateTitle(); t.Stop(); t.Dispose(); };
        t.Start();
    }

    /// <summary>名前を付けて保存。</summary>
    private void FileSaveAs()
    {
        // After this the new path is the target of all later saves; the old file keeps its
        // contents as they were before.
        using var dlg = new SaveFileDialog
        {
            Title = "名前を付けて保存",
            Filter = "FistRunner スクリプト集 (*.fistrun)|*.fistrun|JSON (*.json)|*.json|すべて (*.*)|*.*",
            FileName = Path.GetFileName(_currentFilePath),
            InitialDirectory = AppSettings.DefaultDataDir,
            DefaultExt = "fistrun",
            AddExtension = true,
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        _currentFilePath = dlg.FileName;
        Save();
        _settings.AddToRecent(_currentFilePath);
        UpdateTitle();
    }

    /// <summary>最近使ったファイルのサブメニューを再構築する。</summary>
    private void RebuildRecentMenu(ToolStripMenuItem recentMenu)
    {
        // Numbering gives the first nine entries the mnemonics &1 to &9 and the tenth &0; later
        // ones have no mnemonic, for example "12. name".
        recentMenu.DropDownItems.Clear();
        if (_settings.RecentFiles.Count == 0)
        {
            var emptyItem = new ToolStripMenuItem("(まだ最近使ったファイルはありません)") { Enabled = false };
            recentMenu.DropDownItems.Add(emptyItem);
            return;
        }
        for (int i = 0; i < _settings.RecentFiles.Count; i++)
        {
            // ループ内ローカルに取り出してクロージャで参照する
            var path = _settings.RecentFiles[i];
            var fileName = Path.GetFileName(path);
            // i == 9 is the tenth entry, which gets the 0 key.
            var prefix = i < 9 ? $"&{i + 1}. " : (i == 9 ? "&0. " : $"{i + 1}. ");
            var item = new ToolStripMenuItem(prefix + fileName)
            {
                ToolTipText = path,
                Checked = string.Equals(path, _currentFilePath, StringComparison.OrdinalIgnoreCase),
            };
            item.Click += (_, _) => OpenFile(path);
            recentMenu.DropDownItems.Add(item);
        }
        recentMenu.DropDownItems.Add(new ToolStripSeparator());
        var clearItem = new ToolStripMenuItem("最近リストをクリア");
        clearItem.Click += (_, _) =>
        {
            // The current file is added back, so after clearing the list holds only that file.
            _settings.RecentFiles.Clear();
            _settings.AddToRecent(_currentFilePath); // 現在ファイルだけ残す
        };
        recentMenu.DropDownItems.Add(clearItem);
    }

    /// <summary>ファイル名昇順で前のファイル/次のファイルに切り替える。</summary>
    private void SwitchToAdjacentByFilename(int direction)
    {
        // Lists only top-level .fistrun files in the current file's folder, sorts them by file
        // name using the current culture, and opens the neighbor, wrapping at both ends. For
        // example, with a, b and c, c and direction +1 gives (2 + 1) % 3 = 0, which is a.
        var dir = Path.GetDirectoryName(_currentFilePath);
        if (string.IsNullOrEmpty(dir)) dir = AppSettings.DefaultDataDir;
        if (!Directory.Exists(dir)) return;

        string[] files;
        // Any enumeration error simply cancels the switch.
        try { files = Directory.GetFiles(dir, "*.fistrun", SearchOption.TopDirectoryOnly); }
        catch { return; }

        // With fewer than two files there is nothing to switch to.
        if (files.Length < 2) return;
        Array.Sort(files, (a, b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.CurrentCulture));

        // Full paths are compared ignoring case; when the current file is not in the list, for
        // example a .json board, the search starts from index 0.
        var idx = Array.FindIndex(files, p => string.Equals(p, _currentFilePath, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) idx = 0;
        var newIdx = ((idx + direction) % files.Length + files.Length) % files.Length;
        OpenFile(files[newIdx]);
    }

    /// <summary>現在ファイルが入っているフォルダを Explorer で開く。</summary>
    private void OpenContainingFolder()
    {
        try
        {
            // /select opens Explorer with the file highlighted; without an existing file, the
            // folder itself is opened.
            if (File.Exists(_currentFilePath))
            {
                Process.Start("explorer.exe", $"/select,\"{_currentFilePath}\"");
            }
            else
            {
                var dir = Path.GetDirectoryName(_currentFilePath) ?? AppSettings.DefaultDataDir;
                Process.Start("explorer.exe", $"\"{dir}\"");
            }
        }
        catch (Exception ex)
        {
            // The message box has no owner window here.
            MessageBox.Show($"エクスプローラを開けませんでした:\n{ex.Message}", "FistRunner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ───── 描画 ─────
    private void RenderBoard()
    {
        // The old board is disposed, not only removed, so each redraw does not leave its window
        // handles, fonts and menus behind; the tooltip lets go of its old labels as well.
        var oldBoard = _boardPanel.Controls.Cast<Control>().ToArray();
        _boardPanel.Controls.Clear();
        _previewTooltip.RemoveAll();
        foreach (var old in oldBoard) old.Dispose();
        // After this, Columns is padded up to ColumnCount, so every index below ColumnCount is
        // valid; when ColumnCount shrinks, the extra columns keep their items but are not drawn.
        _boardPanel.BackColor = ColorTranslator.FromHtml(_board.BackgroundColor);

        while (_board.Columns.Count < _board.ColumnCount) _board.Columns.Add(new RunnerColumn());

        // A single-row grid with ColumnCount cells of fixed ColumnWidth, resized to fit its
        // content.
        var grid = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = _board.ColumnCount,
            Padding = new Padding(8),
            BackColor = ColorTranslator.FromHtml(_board.BackgroundColor),
            Location = new Point(0, 0),
            CellBorderStyle = _board.ShowGridLines ? TableLayoutPanelCellBorderStyle.Single : TableLayoutPanelCellBorderStyle.None,
        };
        for (int c = 0; c < _board.ColumnCount; c++)
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _board.ColumnWidth));

        for (int c = 0; c < _board.ColumnCount; c++)
        {
            // A per-iteration copy, so each menu lambda captures its own column number instead of
            // the loop variable.
            var columnIndex = c;
            var colFlow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = ColorTranslator.FromHtml(_board.BackgroundColor),
                Padding = new Padding(4),
            };

            // One context menu per column, shared by the column panel and its header label.
            var cmenu = new ContextMenuStrip();
            var addHere = new ToolStripMenuItem($"このカラムにスクリプト追加 (カラム {columnIndex + 1})");
            addHere.Click += (_, _) => AddScriptToColumn(columnIndex);
            cmenu.Items.Add(addHere);
            var addHeader = new ToolStripMenuItem($"カラム見出しを設定 (カラム {columnIndex + 1})");
            // Cancel (null) changes nothing, and a blank entry removes the header by storing null.
            addHeader.Click += (_, _) => {
                var cur = _board.Columns[columnIndex].Header ?? "";
                var hdr = SimpleInputDialog.Prompt(this, $"カラム {columnIndex + 1} 見出し", "見出し文字列 (空にすると見出しなし):", cur);
                if (hdr == null) return;
                _board.Columns[columnIndex].Header = string.IsNullOrWhiteSpace(hdr) ? null : hdr;
                Save();
                RenderBoard();
            };
            cmenu.Items.Add(addHeader);
            var addHeaderColor = new ToolStripMenuItem($"カラム見出し色を変更 (カラム {columnIndex + 1})...");
            addHeaderColor.Click += (_, _) => ChangeColumnHeaderColor(columnIndex);
            cmenu.Items.Add(addHeaderColor);
            colFlow.ContextMenuStrip = cmenu;

            var col = _board.Columns[columnIndex];
            bool hasHeader = !string.IsNullOrEmpty(col.Header);
            // The header uses its own color, else the board's default text color; a column without
            // a header is drawn in gray.
            var headerColor = hasHeader
                ? (!string.IsNullOrEmpty(col.HeaderColor) ? ColorTranslator.FromHtml(col.HeaderColor!) : ColorTranslator.FromHtml(_board.DefaultTextColor))
                : Color.FromArgb(160, 160, 160);
            // The current header hit is orange, other header hits are yellow, and headers that are
            // not hits use the board background.
            bool isHeaderHit = _searchHits.Any(h => h.column == columnIndex && h.item == -1);
            bool isCurrentHeader = isHeaderHit && _searchCurrentIdx >= 0 && _searchHits[_searchCurrentIdx].column == columnIndex && _searchHits[_searchCurrentIdx].item == -1;
            var headerLabel = new Label
            {
                Text = hasHeader ? $"{columnIndex + 1}: {col.Header}" : $"{columnIndex + 1}: [未設定]",
                AutoSize = true,
                ForeColor = headerColor,
                Font = new Font("Yu Gothic UI", 10f, hasHeader ? FontStyle.Bold : FontStyle.Italic),
                BackColor = isCurrentHeader ? Color.Orange : (isHeaderHit ? Color.Yellow : ColorTranslator.FromHtml(_board.BackgroundColor)),
            };
            headerLabel.ContextMenuStrip = cmenu;
            // The context menu and the font are not child controls, so they are disposed here when
            // the header label is disposed with the grid.
            headerLabel.Disposed += (_, _) => { cmenu.Dispose(); headerLabel.Font.Dispose(); };
            colFlow.Controls.Add(headerLabel);

            for (int i = 0; i < col.Items.Count; i++)
            {
                var item = col.Items[i];
                colFlow.Controls.Add(BuildScriptLabel(item, col, columnIndex, i));
            }

            // Each column panel goes into row 0 of its own grid column.
            grid.Controls.Add(colFlow, columnIndex, 0);
        }

        _boardPanel.Controls.Add(grid);
    }

    /// <summary>
    /// Builds one clickable item label with its colors, search highlight, context menu and preview
    /// tooltip. Search highlighting wins over ReverseColors, which wins over the plain colors.
    /// </summary>
    private Control BuildScriptLabel(RunnerItem item, RunnerColumn col, int columnIndex, int itemIndex)
    {
        Color fg = !string.IsNullOrEmpty(item.TextColor) ? ColorTranslator.FromHtml(item.TextColor) : ColorTranslator.FromHtml(_board.DefaultTextColor);
        Color bg = ColorTranslator.FromHtml(_board.BackgroundColor);
        bool isHit = _searchHits.Any(h => h.column == columnIndex && h.item == itemIndex);
        bool isCurrent = isHit && _searchCurrentIdx >= 0 && _searchHits[_searchCurrentIdx].column == columnIndex && _searchHits[_searchCurrentIdx].item == itemIndex;
        var style = FontStyle.Regular;
        if (item.Bold) style |= FontStyle.Bold;
        if (item.Underline) style |= FontStyle.Underline;
        // 見つかっているときは強制 Bold で際立たせる
        if (isHit) style |= FontStyle.Bold;
        var font = new Font("Yu Gothic UI", 9f, style);

        // 行数が分かっていれば末尾に付記
        var lineCount = item.LineCount;
        // For example, a label "Foo" with 12 lines shows "Foo  [12 行]"; a count of 0 or less shows
        // only the label.
        var itemText = lineCount > 0 ? $"{item.Label}  [{lineCount} 行]" : item.Label;
        // A MaximumSize height of 0 means no height limit, so long labels wrap inside the column
        // width minus 12 px.
        var label = new Label
        {
            Text = itemText,
            AutoSize = true,
            MaximumSize = new Size(_board.ColumnWidth - 12, 0),
            Font = font,
            Cursor = Cursors.Hand,
            Padding = new Padding(2, 1, 2, 1),
        };
        if (isHit)
        {
            // 検索ヒットは黄色で目立たせる (現在ヒットはオレンジで強調)
            label.ForeColor = Color.Black;
            label.BackColor = isCurrent ? Color.Orange : Color.Yellow;
        }
        else if (item.ReverseColors)
        {
            // 反転表示は「前景と背景を入れ替える」。Label 自体の BackColor も入れ替える点がポイント。
            label.ForeColor = bg;
            label.BackColor = fg;
        }
        else
        {
            label.ForeColor = fg;
            label.BackColor = bg;
        }
        // Other mouse buttons are ignored, so only a left click, or a Click without mouse data,
        // opens the editor; right clicks show the context menu.
        label.Click += (_, e) => { if (e is MouseEventArgs me && me.Button != MouseButtons.Left) return; OpenScriptEditWindow(item); };

        var menu = new ContextMenuStrip();
        // ⭐ クリックと同じ挙動、メニュー先頭に「編集」を明示
        var openItem = new ToolStripMenuItem("▶ 編集 (スクリプト本文を開く)...")
        {
            Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold),
        };
        openItem.Click += (_, _) => OpenScriptEditWindow(item);
        menu.Items.Add(openItem);

        var editItem = new ToolStripMenuItem("スクリプト名 / 色 / 表示属性を変更...");
        editItem.Click += (_, _) => EditRunnerItem(col, item);
        menu.Items.Add(editItem);

        // The copy entry appears only for a non-empty script.
        if (!string.IsNullOrEmpty(item.Script))
        {
            menu.Items.Add(new ToolStripSeparator());
            var copyScript = new ToolStripMenuItem("スクリプト本文をコピー");
            copyScript.Click += (_, _) => CopyToClipboard(item.Script, "スクリプト本文");
            menu.Items.Add(copyScript);
        }

        menu.Items.Add(new ToolStripSeparator());

        // The enabled states use the same limits as the move methods, so top items cannot move up
        // and bottom items cannot move down.
        bool canMoveUp = itemIndex > 0;
        bool canMoveDown = itemIndex >= 0 && itemIndex < col.Items.Count - 1;
        var move = new ToolStripMenuItem("移動");
        var upItem = new ToolStripMenuItem("↑ 上へ") { Enabled = canMoveUp };
        upItem.Click += (_, _) => MoveItemUp(col, item);
        move.DropDownItems.Add(upItem);
        var downItem = new ToolStripMenuItem("↓ 下へ") { Enabled = canMoveDown };
        downItem.Click += (_, _) => MoveItemDown(col, item);
        move.DropDownItems.Add(downItem);
        move.DropDownItems.Add(new ToolStripSeparator());
        var topItem = new ToolStripMenuItem("⇈ 先頭へ") { Enabled = canMoveUp };
        topItem.Click += (_, _) => MoveItemToTop(col, item);
        move.DropDownItems.Add(topItem);
        var bottomItem = new ToolStripMenuItem("⇊ 末尾へ") { Enabled = canMoveDown };
        bottomItem.Click += (_, _) => MoveItemToBottom(col, item);
        move.DropDownItems.Add(bottomItem);
        menu.Items.Add(move);

        menu.Items.Add(new ToolStripSeparator());

        // Deletion asks for confirmation inside DeleteRunnerItem.
        var delItem = new ToolStripMenuItem("完全削除...");
        delItem.Click += (_, _) => DeleteRunnerItem(col, item);
        menu.Items.Add(delItem);

        label.ContextMenuStrip = menu;
        // The submenu is disposed by hand as well, because Mono's menu items leave their drop-down
        // behind.
        label.Disposed += (_, _) => { move.DropDown.Dispose(); menu.Dispose(); font.Dispose(); openItem.Font.Dispose(); };

        // スクリプト本文のプレビュー(マウスオーバー時に浮かぶ ToolTip)
        // 本文の先頭部分と、切り詰めた場合は全行数・全文字数を含める
        var previewText = BuildPreviewText(item);
        if (!string.IsNullOrEmpty(previewText))
        {
            // Draw イベントで OwnerDraw 描画される (等幅フォント)
            _previewTooltip.SetToolTip(label, previewText);
        }

        return label;
    }

    /// <summary>編集ウインドウを開く (クリック/メニュー/追加直後)。</summary>
    private void OpenScriptEditWindow(RunnerItem item)
    {
        // The window is shown modeless. Its first callback saves and redraws the board after
        // edits; its second runs the item and ends the application.
        var editWindow = new ScriptEditWindow(item, () => { Save(); RenderBoard(); }, () => RequestRunAndClose(item));
        editWindow.Show(this);
    }

    /// <summary>
    /// The form is hidden while the script runs; the finally block exits the application whether
    /// the run succeeds or throws.
    /// </summary>
    private async void RequestRunAndClose(RunnerItem item)
    {
        Hide();
        try { await ScriptExecutor.RunAsync(item.Label, item.Script); }
        finally
        {
            Application.Exit();
        }
    }

    /// <summary>
    /// Copies the text and shows a 1.5 s notice in the title; a clipboard failure is reported in a
    /// message box instead.
    /// </summary>
    private void CopyToClipboard(string text, string fieldName)
    {
        try
        {
            Clipboard.SetText(text);
            Text = $"{Text}   [{fieldName} をコピーしました]";
            var t = new System.Windows.Forms.Timer { Interval = 1500 };
            t.Tick += (_, _) => { UpdateTitle(); t.Stop(); t.Dispose(); };
            t.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"コピーに失敗しました:\n{ex.Message}", "FistRunner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Does nothing for an out-of-range index. The chosen color is stored as an HTML color string,
    /// the same form that ColorTranslator.FromHtml reads back when drawing.
    /// </summary>
    private void ChangeColumnHeaderColor(int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= _board.Columns.Count) return;
        var col = _board.Columns[columnIndex];
        Color currentColor = !string.IsNullOrEmpty(col.HeaderColor)
            ? ColorTranslator.FromHtml(col.HeaderColor!) : ColorTranslator.FromHtml(_board.DefaultTextColor);
        using var dlg = new ColorDialog { Color = currentColor, FullOpen = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        col.HeaderColor = ColorTranslator.ToHtml(dlg.Color);
        Save();
        RenderBoard();
    }

    /// <summary>
    /// Stored as an HTML color string and used for the panel, grid, column panels and labels on the
    /// next draw.
    /// </summary>
    private void ChangeBackgroundColor()
    {
        using var dlg = new ColorDialog { Color = ColorTranslator.FromHtml(_board.BackgroundColor), FullOpen = true };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        _board.BackgroundColor = ColorTranslator.ToHtml(dlg.Color);
        Save();
        RenderBoard();
    }

    private void ChangeColumnCount()
    {
        // Values outside 1 to 20, and text that is not a number, are ignored without a message.
        var input = SimpleInputDialog.Prompt(this, "カラム数を設定", "カラム数を入力してください (1-20):", _board.ColumnCount.ToString());
        if (input == null) return;
        if (int.TryParse(input, out int n) && n >= 1 && n <= 20)
        {
            _board.ColumnCount = n;
            Save();
            RenderBoard();
        }
    }

    private void ChangeColumnWidth()
    {
        // Accepts 80 to 600 px; other input is ignored without a message.
        var input = SimpleInputDialog.Prompt(this, "カラム幅を設定", "カラム幅 (px) を入力してください (80-600):", _board.ColumnWidth.ToString());
        if (input == null) return;
        if (int.TryParse(input, out int w) && w >= 80 && w <= 600)
        {
            _board.ColumnWidth = w;
            Save();
            RenderBoard();
        }
    }

    /// <summary>
    /// Asks for the column number first, then the text; indexing Columns[n - 1] relies on
    /// RenderBoard having padded Columns up to ColumnCount.
    /// </summary>
    private void PromptSetColumnHeader()
    {
        var input = SimpleInputDialog.Prompt(this, "カラム見出しを設定", $"対象カラム番号 (1〜{_board.ColumnCount}):", "1");
        if (input == null) return;
        if (!int.TryParse(input, out int n) || n < 1 || n > _board.ColumnCount) return;
        var cur = _board.Columns[n - 1].Header ?? "";
        var hdr = SimpleInputDialog.Prompt(this, $"カラム {n} 見出し", "見出し文字列 (空にすると見出しなし):", cur);
        if (hdr == null) return;
        _board.Columns[n - 1].Header = string.IsNullOrWhiteSpace(hdr) ? null : hdr;
        Save();
        RenderBoard();
    }

    private void PromptAddScript()
    {
        var input = SimpleInputDialog.Prompt(this, "スクリプト追加", $"追加先カラム番号 (1〜{_board.ColumnCount}):", "1");
        if (input == null) return;
        if (!int.TryParse(input, out int n) || n < 1 || n > _board.ColumnCount) return;
        AddScriptToColumn(n - 1);
    }

    /// <summary>
    /// In add mode the dialog returns a new item, or null on cancel. The item is appended to the
    /// column, saved and drawn, and then its editor opens so the script text can be entered.
    /// </summary>
    private void AddScriptToColumn(int columnIndex)
    {
        var newItem = ScriptLabelDialog.Edit(this, null, _board.DefaultTextColor, addMode: true);
        if (newItem == null) return;
        _board.Columns[columnIndex].Items.Add(newItem);
        Save();
        RenderBoard();
        OpenScriptEditWindow(newItem);
    }

    /// <summary>既存スクリプトの属性(名前/色/表示)を設定ダイアログで編集する。</summary>
    private void EditRunnerItem(RunnerColumn col, RunnerItem item)
    {
        // The returned item replaces the old one at its index; if the old item is no longer in the
        // column, nothing is replaced but the board is still saved.
        var updated = ScriptLabelDialog.Edit(this, item, _board.DefaultTextColor, addMode: false);
        if (updated == null) return;
        // 元の位置に新しい RunnerItem を差し替える
        int idx = col.Items.IndexOf(item);
        if (idx >= 0) col.Items[idx] = updated;
        Save();
        RenderBoard();
    }

    /// <summary>
    /// Looks up the current index by reference, then removes and reinserts the item one place
    /// earlier.
    /// </summary>
    private void MoveItemUp(RunnerColumn col, RunnerItem item)
    {
        int idx = col.Items.IndexOf(item);
        if (idx <= 0) return;
        col.Items.RemoveAt(idx);
        col.Items.Insert(idx - 1, item);
        Save();
        RenderBoard();
    }

    /// <summary>
    /// For example, moving A down in [A, B, C] removes it to give [B, C] and inserts it at 1,
    /// giving [B, A, C].
    /// </summary>
    private void MoveItemDown(RunnerColumn col, RunnerItem item)
    {
        int idx = col.Items.IndexOf(item);
        if (idx < 0 || idx >= col.Items.Count - 1) return;
        col.Items.RemoveAt(idx);
        col.Items.Insert(idx + 1, item);
        Save();
        RenderBoard();
    }

    /// <summary>
    /// The first item, or one not in the list, is left alone.
    /// </summary>
    private void MoveItemToTop(RunnerColumn col, RunnerItem item)
    {
        int idx = col.Items.IndexOf(item);
        if (idx <= 0) return;
        col.Items.RemoveAt(idx);
        col.Items.Insert(0, item);
        Save();
        RenderBoard();
    }

    /// <summary>
    /// Removing and then appending puts the item last; the last item, or one not in the list, is
    /// left alone.
    /// </summary>
    private void MoveItemToBottom(RunnerColumn col, RunnerItem item)
    {
        int idx = col.Items.IndexOf(item);
        if (idx < 0 || idx >= col.Items.Count - 1) return;
        col.Items.RemoveAt(idx);
        col.Items.Add(item);
        Save();
        RenderBoard();
    }

    /// <summary>
    /// Removal is by reference, and the change is saved right away.
    /// </summary>
    private void DeleteRunnerItem(RunnerColumn col, RunnerItem item)
    {
        if (MessageBox.Show(this, $"「{item.Label}」を完全に削除しますか?\n\n通常は「廃止化」を推奨します (位置とラベルが残ります)。",
                "スクリプト削除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        col.Items.Remove(item);
        Save();
        RenderBoard();
    }

    // ───── 起動情報 + レイアウト保存 ─────
    private void SaveCurrentLayout()
    {
        // Size and position are stored only in the normal state, so maximized or minimized bounds
        // never overwrite the saved normal bounds.
        _settings.WindowMaximized = WindowState == FormWindowState.Maximized;
        if (WindowState == FormWindowState.Normal)
        {
            _settings.WindowWidth = Width;
            _settings.WindowHeight = Height;
            _settings.WindowLeft = Left;
            _settings.WindowTop = Top;
        }
        // Lets the next start open the same board file.
        _settings.LastOpenedFilePath = _currentFilePath;
        // The edit window writes the font size straight to the file; keep that value, not the copy
        // loaded at start.
        _settings.ScriptEditFontSize = AppSettings.Load().ScriptEditFontSize;
        _settings.Save();
        // The board is written again on close, which also rebuilds the search hits.
        Save(); // 編集中の見出し/行も念のため保存
    }
}
