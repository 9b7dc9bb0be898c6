namespace FistRunner.Tests;

/// <summary>Jobs 4, 5 and 6: columns and look, scripts on the board, and the board search.</summary>
public class BoardEditTests
{
    public BoardEditTests() => Ui.CleanDataDir();

    private static RunnerBoard Saved => AppSettings.LoadBoard(AppSettings.DefaultBoardPath);

    private static MainForm StartWith(RunnerBoard board)
    {
        AppSettings.SaveBoard(board, AppSettings.DefaultBoardPath);
        return new MainForm();
    }

    private static Label BoardLabel(MainForm form, string text) => Ui.Find<Label>(form, l => l.Text == text);

    private static void Click(ToolStripItemCollection items, params string[] path)
    {
        var item = Ui.Item(items, path[0]);
        foreach (var text in path.Skip(1)) item = Ui.Item(item.DropDownItems, text);
        item.PerformClick();
    }

    private static string[] Labels(int column) => Saved.Columns[column].Items.Select(i => i.Label).ToArray();

    [Fact]
    public void ColumnCountAndWidthTakeOnlyTheirRangeAndAreSaved()
    {
        using var form = new MainForm();

        foreach (var input in new[] { "3", "21", "0", "abc" })
            Ui.Run(() => Ui.Menu(form, "表示(&V)", "カラム数を設定(&C)..."), Ui.Enter(input));
        Assert.Equal(3, Saved.ColumnCount);

        foreach (var input in new[] { "600", "601", "79" })
            Ui.Run(() => Ui.Menu(form, "表示(&V)", "カラム幅を設定(&W)..."), Ui.Enter(input));
        Assert.Equal(600, Saved.ColumnWidth);
    }

    [Fact]
    public void HeaderColoursAndGridLinesAreSavedInBoard()
    {
        using var form = new MainForm();
        var menu = BoardLabel(form, "2: [未設定]").ContextMenuStrip!.Items;

        Ui.Run(() => Click(menu, "カラム見出しを設定 (カラム 2)"), Ui.Enter("毎朝"));
        Assert.Equal("毎朝", Saved.Columns[1].Header);
        Assert.Equal(FontStyle.Bold, BoardLabel(form, "2: 毎朝").Font.Style);

        Ui.Run(() => Ui.Menu(form, "編集(&E)", "カラム見出しを設定(&H)..."), Ui.Enter("2"), Ui.Enter("  "));
        Assert.Null(Saved.Columns[1].Header);

        Ui.Run(() => Click(BoardLabel(form, "2: [未設定]").ContextMenuStrip!.Items, "カラム見出し色を変更 (カラム 2)..."), Ui.Press(DialogResult.OK));
        Ui.Run(() => Ui.Menu(form, "表示(&V)", "背景色を変更(&B)..."), Ui.Press(DialogResult.OK));
        Ui.Menu(form, "表示(&V)", "カラム間の区切り線を表示(&G)");
        var board = Saved;
        Assert.Equal(Color.Black.ToArgb(), ColorTranslator.FromHtml(board.Columns[1].HeaderColor!).ToArgb());
        Assert.Equal(Color.White.ToArgb(), ColorTranslator.FromHtml(board.BackgroundColor).ToArgb());
        Assert.True(board.ShowGridLines);
    }

    [Fact]
    public void AddScriptAsksColumnAndLabelThenOpensEditWindow()
    {
        using var form = new MainForm();

        Ui.Run(() => Ui.Menu(form, "編集(&E)", "スクリプト追加(&L)..."), Ui.Enter("2"), Ui.Enter("バックアップ"));

        Assert.Equal(new[] { "バックアップ" }, Labels(1));
        using var edit = Application.OpenForms.OfType<ScriptEditWindow>().Single();
        Assert.Equal("スクリプト編集 — バックアップ", edit.Text);
    }

    [Fact]
    public void ScriptLabelShowsLineCountAndPreviewAndItsMenuChangesLook()
    {
        var board = new RunnerBoard();
        board.Columns.Add(new RunnerColumn { Items = { new RunnerItem { Label = "A", Script = "l1\nl2\nl3" } } });
        using var form = StartWith(board);
        var label = BoardLabel(form, "A  [3 行]");
        Assert.Equal("l1\nl2\nl3", Ui.Private<ToolTip>(form, "_previewTooltip").GetToolTip(label));

        Ui.Run(() => Click(label.ContextMenuStrip!.Items, "スクリプト名 / 色 / 表示属性を変更..."), dialog =>
        {
            Ui.Find<TextBox>(dialog, _ => true).Text = "B";
            foreach (var box in Ui.All(dialog).OfType<CheckBox>()) box.Checked = true;
            ((Button)dialog.AcceptButton!).PerformClick();
        });

        var item = Saved.Columns[0].Items.Single();
        Assert.Equal(("B", "l1\nl2\nl3", true, true, true), (item.Label, item.Script, item.Bold, item.Underline, item.ReverseColors));
        var shown = BoardLabel(form, "B  [3 行]");
        Assert.Equal(FontStyle.Bold | FontStyle.Underline, shown.Font.Style);
        Assert.Equal(Color.White.ToArgb(), shown.ForeColor.ToArgb());

        Click(shown.ContextMenuStrip!.Items, "スクリプト本文をコピー");
        Assert.Equal("l1\nl2\nl3", Clipboard.GetText());
    }

    [Fact]
    public void ItemMenuMovesAndDeletesOnlyAfterYes()
    {
        var board = new RunnerBoard();
        board.Columns.Add(new RunnerColumn { Items = { new RunnerItem { Label = "A" }, new RunnerItem { Label = "B" }, new RunnerItem { Label = "C" } } });
        using var form = StartWith(board);
        void Move(string label, string where) => Click(BoardLabel(form, label).ContextMenuStrip!.Items, "移動", where);

        Move("A", "↓ 下へ");
        Assert.Equal(new[] { "B", "A", "C" }, Labels(0));
        Move("B", "⇊ 末尾へ");
        Assert.Equal(new[] { "A", "C", "B" }, Labels(0));
        Move("B", "⇈ 先頭へ");
        Move("C", "↑ 上へ");
        Assert.Equal(new[] { "B", "C", "A" }, Labels(0));
        Assert.False(Ui.Item(BoardLabel(form, "B").ContextMenuStrip!.Items, "移動").DropDownItems[0].Enabled);

        Ui.Run(() => Click(BoardLabel(form, "C").ContextMenuStrip!.Items, "完全削除..."), Ui.Press(DialogResult.No));
        Assert.Equal(3, Labels(0).Length);
        Ui.Run(() => Click(BoardLabel(form, "C").ContextMenuStrip!.Items, "完全削除..."), Ui.Press(DialogResult.Yes));
        Assert.Equal(new[] { "B", "A" }, Labels(0));
    }

    [Fact]
    public void SearchHighlightsLabelsAndHeadersIgnoringCaseAndWraps()
    {
        var board = new RunnerBoard();
        board.Columns.Add(new RunnerColumn { Header = "Daily", Items = { new RunnerItem { Label = "daily backup" }, new RunnerItem { Label = "report" } } });
        board.Columns.Add(new RunnerColumn { Items = { new RunnerItem { Label = "DAILY mail" } } });
        using var form = StartWith(board);
        form.Show();
        var search = Ui.Find<TextBox>(form, _ => true);
        Label Status() => Ui.Find<Label>(form, l => l.Text.EndsWith("件") || l.Text == "");
        void Press(string button) => Ui.Find<Button>(form, b => b.Text == button).PerformClick();

        var oldLabel = BoardLabel(form, "report");
        var oldMenu = oldLabel.ContextMenuStrip!;
        var oldSubmenu = Ui.Item(oldMenu.Items, "移動").DropDown;
        search.Text = "daily";
        Assert.Equal("1 / 3 件", Status().Text);
        Assert.True(oldLabel.IsDisposed && oldMenu.IsDisposed && oldSubmenu.IsDisposed);
        Assert.Equal(Color.Orange, BoardLabel(form, "1: Daily").BackColor);
        Assert.Equal(Color.Yellow, BoardLabel(form, "daily backup").BackColor);
        Assert.Equal(Color.White.ToArgb(), BoardLabel(form, "report").BackColor.ToArgb());

        Press("↓ 次へ");
        Assert.Equal("2 / 3 件", Status().Text);
        Assert.Equal(Color.Orange, BoardLabel(form, "daily backup").BackColor);
        Press("↑ 前へ");
        Press("↑ 前へ");
        Assert.Equal("3 / 3 件", Status().Text);
        Assert.Equal(Color.Orange, BoardLabel(form, "DAILY mail").BackColor);

        search.Text = "zzz";
        Assert.Equal("0 件", Status().Text);

        search.Text = "report";
        Press("✕ クリア");
        Assert.Equal("", search.Text);
        Assert.Equal(Color.White.ToArgb(), BoardLabel(form, "report").BackColor.ToArgb());
    }
}
