/*
 * A resizable dialog edits one RunnerItem's label and script body, with every control built once
 * by BuildUi from the constructor. Edits stay in the text boxes until SaveAndClose or
 * SaveAndRequestRun copies them onto the item through ApplyEditsToItem and then calls the onSaved
 * callback, so the close button and the window's close box leave the item as it was. A search bar
 * keeps a list of case-insensitive match offsets into the body, which is rebuilt whenever the
 * query or the body text changes. Buttons, Enter and F3 step through those offsets cyclically, and
 * the body font size is read from and written back to AppSettings.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FistRunner;

/// <summary>
/// FistRunner 独自仕様のスクリプト編集ダイアログ。
/// 1 スクリプト内容は 1 本の複数行テキストとして保持する。
/// </summary>
public sealed class ScriptEditWindow : Form
{
    /// <summary>
    /// The item being edited, which is written only in ApplyEditsToItem, so its Label and Script
    /// change only when the user saves or runs.
    /// </summary>
    private readonly RunnerItem _item;
    /// <summary>
    /// Called after the edits are copied onto the item and before the dialog closes, on both the
    /// save path and the run path.
    /// </summary>
    private readonly Action _onSaved;
    /// <summary>
    /// When this is null the run button is disabled and SaveAndRequestRun returns at once.
    /// </summary>
    private readonly Action? _onRunRequested;
    private TextBox _labelText = null!;
    private TextBox _scriptText = null!;
    private Label _statsLabel = null!;
    // 検索バー
    private TextBox _searchText = null!;
    private Label _searchStatusLabel = null!;
    private Button _searchPrevBtn = null!;
    private Button _searchNextBtn = null!;
    private Button _searchClearBtn = null!;
    private ComboBox _fontSizeCombo = null!;
    // ヒット位置 (検索対象文字列本体 _scriptText.Text のインデックス)
    private readonly List<int> _hitIndices = new();
    /// <summary>
    /// Position in _hitIndices of the selected match, or -1 when there is none. RebuildHits resets
    /// it to 0 whenever it finds any match, so an edit to the body moves the selection back to the
    /// first hit.
    /// </summary>
    private int _currentHitIdx = -1;
    /// <summary>
    /// The query the hits were computed for. An empty value means search is inactive, which the
    /// body's TextChanged handler, the form's Escape handling and UpdateSearchStatus all test.
    /// </summary>
    private string _lastQuery = "";

    /// <param name="onRunRequested">
    /// 「▶▶ 実行」ボタンで呼ばれるハンドラ。指定された場合、編集内容を保存して
    /// ダイアログを閉じた後に呼び出される。未指定ならボタンは無効になる。
    /// </param>
    public ScriptEditWindow(RunnerItem item, Action onSaved, Action? onRunRequested = null)
    {
        _item = item;
        _onSaved = onSaved;
        _onRunRequested = onRunRequested;
        Text = "スクリプト編集 — " + item.Label;
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 700);
        MinimumSize = new Size(700, 500);
        KeyPreview = true;

        KeyDown += ScriptEditWindow_KeyDown;
        BuildUi();
    }

    private void BuildUi()
    {
        var labelLbl = new Label { Text = "スクリプト名", AutoSize = true, Location = new Point(14, 18) };
        // The width leaves 175 pixels on the right for the size label and combo, and the right
        // anchor lets the box stretch when the window is resized.
        _labelText = new TextBox { Text = _item.Label, Location = new Point(120, 14), Width = ClientSize.Width - 120 - 175, Font = new Font("Yu Gothic UI", 10f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        // スクリプト本文 TextBox 用フォントサイズ選択 (10 => 10.5 => 11 => 12 => ...)。
        var savedSize = LoadSavedFontSize();
        var fontSizeLabel = new Label { Text = "サイズ", AutoSize = true, Location = new Point(ClientSize.Width - 160, 18), ForeColor = Color.DimGray, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _fontSizeCombo = new ComboBox { Location = new Point(ClientSize.Width - 110, 14), Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Yu Gothic UI", 9f), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // The combo items are added in the same order as FontSizeOptions, so OnFontSizeChanged can
        // map SelectedIndex straight to a size.
        foreach (var sz in FontSizeOptions)
        {
            _fontSizeCombo.Items.Add($"{sz} pt");
        }
        // A saved size that is not in FontSizeOptions, such as 13, falls back to 10.5 so the combo
        // always has a valid selection, and the body is drawn at the size it shows.
        var szIdx = Array.IndexOf(FontSizeOptions, savedSize);
        if (szIdx < 0)
        {
            szIdx = Array.IndexOf(FontSizeOptions, 10.5f);
            if (szIdx < 0) szIdx = 3; // FontSizeOptions[3] == 10.5 がデフォルト位置
            savedSize = FontSizeOptions[szIdx];
        }
        // The selection is set before the handler is attached, so the initial selection neither
        // triggers OnFontSizeChanged nor rewrites the settings.
        _fontSizeCombo.SelectedIndex = szIdx;
        _fontSizeCombo.SelectedIndexChanged += (s, e) => OnFontSizeChanged();
        // 検索バー: ラベル・サイズコンボの下、本文 TextBox の上に 1 行で配置。
        var searchBar = new Panel { Location = new Point(14, 48), Width = ClientSize.Width - 28, Height = 36, BackColor = Color.FromArgb(255, 252, 220), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var searchLabel = new Label { Text = "🔍 検索:", AutoSize = true, Location = new Point(6, 8), Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold) };
        _searchText = new TextBox { Location = new Point(72, 6), Width = 280, Font = new Font("Yu Gothic UI", 10f) };
        // Each keystroke in the search box recomputes every hit and jumps to the first one.
        _searchText.TextChanged += (s, e) => OnSearchTextChanged();
        _searchText.KeyDown += SearchText_KeyDown;
        _searchClearBtn = new Button { Text = "✕ クリア", Location = new Point(358, 4), Width = 80, Height = 26, Enabled = false };
        _searchClearBtn.Click += (s, e) => ClearSearch();
        _searchPrevBtn = new Button { Text = "↑ 前へ", Location = new Point(442, 4), Width = 70, Height = 26, Enabled = false };
        _searchPrevBtn.Click += (s, e) => MoveSearchCursor(-1);
        _searchNextBtn = new Button { Text = "↓ 次へ", Location = new Point(516, 4), Width = 70, Height = 26, Enabled = false };
        _searchNextBtn.Click += (s, e) => MoveSearchCursor(1);
        _searchStatusLabel = new Label { Text = "", AutoSize = true, Location = new Point(596, 8), ForeColor = Color.DimGray, Font = new Font("Yu Gothic UI", 9f) };
        searchBar.Controls.AddRange(new Control[] { searchLabel, _searchText, _searchClearBtn, _searchPrevBtn, _searchNextBtn, _searchStatusLabel });

        // The height leaves 94 pixels above the body and 118 below it for the stats, warnings and
        // buttons; at the initial 900x700 client size the body is 872x488. HideSelection=false
        // keeps the selected match visible while focus stays in the search box.
        _scriptText = new TextBox
        {
            Text = _item.Script ?? "",
            Location = new Point(14, 94),
            Size = new Size(ClientSize.Width - 28, ClientSize.Height - 94 - 118),
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            AcceptsTab = true,
            WordWrap = false,
            Font = new Font("Consolas", savedSize),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            HideSelection = false,
        };
        // Rebuilding the hits on every body edit keeps the stored offsets in line with the current
        // text; without it, stale offsets could select the wrong characters.
        _scriptText.TextChanged += (s, e) =>
        {
            UpdateStats();
            if (!string.IsNullOrEmpty(_lastQuery)) RebuildHits();
        };

        // 行数 / 文字数カウンター (本文 TextBox 直下、ボタン行との間)。
        _statsLabel = new Label
        {
            Text = "",
            AutoSize = true,
            Location = new Point(14, ClientSize.Height - 108),
            ForeColor = Color.DimGray,
            Font = new Font("Yu Gothic UI", 9f),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
        };

        var warn5line = new Label
        {
            Text = "■ 必須ヘッダーについて注意",
            AutoSize = true,
            Location = new Point(14, ClientSize.Height - 88),
            ForeColor = Color.FromArgb(192, 80, 0),
            Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Bold),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
        };
        var warnOption = new Label
        {
            Text = "(4)基本速度初期値は、動作へ反映していますが、他の(1)から(3)の指定は、無視しています。",
            AutoSize = true,
            Location = new Point(14, ClientSize.Height - 70),
            ForeColor = Color.DimGray,
            Font = new Font("Yu Gothic UI", 8.5f),
            Anchor = AnchorStyles.Left | AnchorStyles.Bottom,
        };

        // The button is enabled only when a run handler was passed to the constructor.
        var runBtn = new Button
        {
            Text = "▶▶ 実行",
            Location = new Point(ClientSize.Width - 440, ClientSize.Height - 50),
            Width = 100,
            Height = 32,
            BackColor = Color.SteelBlue,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Yu Gothic UI", 9f, FontStyle.Bold),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            Enabled = _onRunRequested != null,
        };
        runBtn.FlatAppearance.BorderColor = Color.MidnightBlue;
        runBtn.FlatAppearance.BorderSize = 2;
        runBtn.Click += (s, e) => SaveAndRequestRun();

        var clearBtn = new Button
        {
            Text = "✕ 本文クリア",
            Location = new Point(ClientSize.Width - 330, ClientSize.Height - 50),
            Width = 105,
            Height = 32,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        // This only empties the text box; the item is unchanged until the user saves, and saving
        // an empty body stores null.
        clearBtn.Click += (s, e) =>
        {
            _scriptText.Clear();
            UpdateStats();
            _scriptText.Focus();
        };

        var saveBtn = new Button
        {
            Text = "保存 (Ctrl+S)",
            Location = new Point(ClientSize.Width - 220, ClientSize.Height - 50),
            Width = 100,
            Height = 32,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        saveBtn.Click += (s, e) => SaveAndClose();

        var cancelBtn = new Button
        {
            Text = "閉じる",
            Location = new Point(ClientSize.Width - 110, ClientSize.Height - 50),
            Width = 90,
            Height = 32,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        // Closes without ApplyEditsToItem, so unsaved edits are discarded.
        cancelBtn.Click += (s, e) => Close();

        Controls.AddRange(new Control[] {
            labelLbl, _labelText,
            fontSizeLabel, _fontSizeCombo,
            searchBar,
            _scriptText,
            warn5line, warnOption, _statsLabel,
            runBtn, clearBtn, saveBtn, cancelBtn,
        });

        // The body Text was assigned in its initializer before the TextChanged handler existed, so
        // the counter is filled here once.
        UpdateStats();
    }

    /// <summary>
    /// 本文 TextBox の現在内容から行数 / 文字数を計算してステータスバーへ反映する。
    /// </summary>
    private void UpdateStats()
    {
        var text = _scriptText?.Text ?? "";
        if (string.IsNullOrEmpty(text))
        {
            _statsLabel.Text = "0 行  /  0 文字";
            return;
        }
        // CRLF and lone CR are normalised to LF so each break counts once. For example, "a\r\nb\n"
        // becomes "a\nb\n" and splits into 3 parts, so a trailing newline adds a line. The
        // character count still uses the raw text, where CRLF counts as 2.
        var lineCount = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').Length;
        _statsLabel.Text = $"{lineCount} 行  /  {text.Length} 文字";
    }

    /// <summary>
    /// The form has KeyPreview set, so these shortcuts run before the focused control sees the key;
    /// Ctrl+S saves and closes from anywhere in the dialog.
    /// </summary>
    private void ScriptEditWindow_KeyDown(object? sender, KeyEventArgs e)
    {
        // 検索キーをウィンドウレベルで捕捉。
        if (e.Control && e.KeyCode == Keys.F)
        {
            _searchText.Focus();
            _searchText.SelectAll();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        if (e.Control && e.KeyCode == Keys.S)
        {
            SaveAndClose();
            e.Handled = true;
            e.SuppressKeyPress = true;
            return;
        }
        if (e.KeyCode == Keys.F3)
        {
            MoveSearchCursor(e.Shift ? -1 : 1);
            e.Handled = true;
            return;
        }
        // Escape is taken only while a search is active, and otherwise it is left unhandled.
        if (e.KeyCode == Keys.Escape && !string.IsNullOrEmpty(_lastQuery))
        {
            ClearSearch();
            e.Handled = true;
        }
    }

    private void SearchText_KeyDown(object? sender, KeyEventArgs e)
    {
        // 検索 TextBox にフォーカスがある間も Esc / F3 / Enter を捕捉
        if (e.KeyCode == Keys.Escape) { ClearSearch(); e.Handled = true; return; }
        // Enter steps through matches like F3, and Shift reverses the direction.
        if (e.KeyCode == Keys.Enter) { MoveSearchCursor(e.Shift ? -1 : 1); e.Handled = true; e.SuppressKeyPress = true; return; }
        if (e.KeyCode == Keys.F3) { MoveSearchCursor(e.Shift ? -1 : 1); e.Handled = true; return; }
    }

    private void OnSearchTextChanged()
    {
        _lastQuery = _searchText.Text;
        RebuildHits();
        // With no match, the caret and selection are left where they were.
        if (_hitIndices.Count > 0)
        {
            JumpToCurrentHit();
        }
    }

    private void RebuildHits()
    {
        _hitIndices.Clear();
        _currentHitIdx = -1;

        var text = _scriptText.Text;
        var query = _lastQuery;
        if (!string.IsNullOrEmpty(query) && !string.IsNullOrEmpty(text))
        {
            int idx = 0;
            while (true)
            {
                // The ordinal ignore-case comparison gives each match the same length as the
                // query. Because the scan resumes one character after each hit, the query "aa" in
                // "aaaa" yields the hits 0, 1 and 2.
                idx = text.IndexOf(query, idx, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;
                _hitIndices.Add(idx);
                idx += 1; // 1 文字ずつスライドしてオーバーラップ検出も許す
            }
            if (_hitIndices.Count > 0) _currentHitIdx = 0;
        }
        // The status is refreshed even when the query or text is empty, so the label and buttons
        // are reset.
        UpdateSearchStatus();
    }

    private void UpdateSearchStatus()
    {
        if (string.IsNullOrEmpty(_lastQuery))
        {
            _searchStatusLabel.Text = "";
        }
        else if (_hitIndices.Count == 0)
        {
            _searchStatusLabel.Text = "0 件";
            _searchStatusLabel.ForeColor = Color.Firebrick;
        }
        else
        {
            _searchStatusLabel.Text = $"{_currentHitIdx + 1} / {_hitIndices.Count} 件";
            _searchStatusLabel.ForeColor = Color.DimGray;
        }
        // Prev and Next are enabled only with two or more hits, because stepping with a single hit
        // returns to the same match; Enter and F3 still work with one hit.
        var hasHits = _hitIndices.Count >= 2;
        _searchPrevBtn.Enabled = hasHits;
        _searchNextBtn.Enabled = hasHits;
        _searchClearBtn.Enabled = !string.IsNullOrEmpty(_lastQuery);
    }

    private void MoveSearchCursor(int direction)
    {
        if (_hitIndices.Count == 0) return;
        // Adding Count before the modulo keeps the result non-negative when stepping back from the
        // first hit: with 5 hits, (0 - 1 + 5) % 5 = 4.
        _currentHitIdx = (_currentHitIdx + direction + _hitIndices.Count) % _hitIndices.Count;
        UpdateSearchStatus();
        JumpToCurrentHit();
    }

    private void JumpToCurrentHit()
    {
        if (_currentHitIdx < 0 || _currentHitIdx >= _hitIndices.Count) return;
        var pos = _hitIndices[_currentHitIdx];
        _scriptText.SelectionStart = pos;
        // The selection length is the query length, which matches the found text under the ordinal
        // comparison.
        _scriptText.SelectionLength = _lastQuery.Length;
        _scriptText.ScrollToCaret();
    }

    private void ClearSearch()
    {
        _lastQuery = "";
        // When the box already holds text, this assignment raises OnSearchTextChanged with an
        // empty query. The explicit reset below also covers an empty box, where no event fires.
        _searchText.Text = "";
        _hitIndices.Clear();
        _currentHitIdx = -1;
        UpdateSearchStatus();
        _scriptText.Focus();
    }

    // 編集ダイアログの本文 TextBox 用フォントサイズ。10 => 10.5 => 11 => 12 => ... と刻む。
    private static readonly float[] FontSizeOptions = new float[] { 8f, 9f, 10f, 10.5f, 11f, 12f, 14f, 16f, 18f, 20f };

    /// <summary>
    /// Any exception while loading, or a stored size that is not positive, yields 10.5.
    /// </summary>
    private static float LoadSavedFontSize()
    {
        try
        {
            var s = AppSettings.Load();
            return s.ScriptEditFontSize > 0f ? s.ScriptEditFontSize : 10.5f;
        }
        catch
        {
            return 10.5f;
        }
    }

    /// <summary>
    /// An index outside the options is ignored; otherwise the body font changes at once, and the
    /// size is saved as a setting.
    /// </summary>
    private void OnFontSizeChanged()
    {
        var idx = _fontSizeCombo.SelectedIndex;
        if (idx < 0 || idx >= FontSizeOptions.Length) return;
        var sz = FontSizeOptions[idx];
        _scriptText.Font = new Font("Consolas", sz);
        try
        {
            var s = AppSettings.Load();
            s.ScriptEditFontSize = sz;
            s.Save();
        }
        catch { }
    }

    /// <summary>
    /// The order is copy the edits onto the item, notify the caller, then close.
    /// </summary>
    private void SaveAndClose()
    {
        ApplyEditsToItem();
        _onSaved();
        Close();
    }

    /// <summary>
    /// 「▶▶ 実行」ボタン: 編集内容を保存してダイアログを閉じ、実行を要求する。
    /// </summary>
    private void SaveAndRequestRun()
    {
        if (_onRunRequested == null) return;
        ApplyEditsToItem();
        _onSaved();
        Close();
        // The run handler is invoked only after Close, so the dialog is already closed when the
        // run starts.
        _onRunRequested();
    }

    private void ApplyEditsToItem()
    {
        _item.Label = _labelText.Text;
        var text = _scriptText.Text;
        // A whitespace-only body is stored as null, which BuildUi shows as empty; the label is
        // stored as typed, even when it is empty.
        _item.Script = string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
