using System.Diagnostics;

namespace FistRunner.Tests;

/// <summary>Job 3: the ファイル menu: new, save, recent list, previous / next, open folder.</summary>
public class BoardFileTests
{
    private const string FileMenu = "ファイル(&F)";
    private const string RecentMenu = "最近使ったスクリプト集(&R)";
    private readonly string _dir = Ui.CleanDataDir();

    private string Board(string name)
    {
        var path = Path.Combine(_dir, name);
        AppSettings.SaveBoard(new RunnerBoard(), path);
        return path;
    }

    private static MainForm StartOn(string path, params string[] recent)
    {
        var settings = new AppSettings { LastOpenedFilePath = path };
        settings.RecentFiles.AddRange(recent);
        settings.Save();
        return new MainForm();
    }

    private static string[] RecentEntries(MainForm form)
    {
        var file = Ui.Open(Ui.Item(form.MainMenuStrip!.Items, FileMenu));
        return Ui.Item(file.DropDownItems, RecentMenu).DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToArray();
    }

    [Fact]
    public void NewBoardGetsDatedNameNumberedWhenTakenAndBecomesCurrent()
    {
        using var form = StartOn(Board("a.fistrun"));
        var now = DateTime.Now;
        for (var s = 0; s < 3; s++) Board($"scripts_{now.AddSeconds(s):yyyy-MM-dd_HHmmss}.fistrun");

        Ui.Run(() => Ui.Menu(form, FileMenu, "新規(&N)"), Ui.Press(DialogResult.OK));

        Assert.Matches(@"^scripts_\d{4}-\d\d-\d\d_\d{6}_2\.fistrun — ", form.Text);
        var created = Path.Combine(_dir, form.Text.Split(' ')[0]);
        Assert.Empty(AppSettings.LoadBoard(created).Columns.SelectMany(c => c.Items));
        Assert.StartsWith("&1. " + Path.GetFileName(created), RecentEntries(form)[0]);
    }

    [Fact]
    public void SaveWritesCurrentBoardAndSaysSo()
    {
        var path = Board("a.fistrun");
        using var form = StartOn(path);
        File.Delete(path);

        Ui.Menu(form, FileMenu, "スクリプト集を保存(&S)");

        Assert.True(File.Exists(path));
        Assert.EndsWith("[保存しました]", form.Text);
    }

    [Fact]
    public void RecentListOpensWarnsAndDropsMissingFileAndClears()
    {
        var a = Board("a.fistrun");
        var b = Board("b.fistrun");
        var gone = Path.Combine(_dir, "gone.fistrun");
        using var form = StartOn(b, gone, a);
        Assert.Equal(new[] { "&1. b.fistrun", "&2. gone.fistrun", "&3. a.fistrun", "", "最近リストをクリア" }, RecentEntries(form));

        Ui.Menu(form, FileMenu, RecentMenu, "&3. a.fistrun");
        Assert.StartsWith("a.fistrun", form.Text);

        string? warning = null;
        Ui.Run(() => Ui.Menu(form, FileMenu, RecentMenu, "&3. gone.fistrun"), box => { warning = box.Text; box.DialogResult = DialogResult.OK; });
        Assert.Equal("FistRunner", warning);
        Assert.StartsWith("a.fistrun", form.Text);
        Assert.Equal(new[] { "&1. a.fistrun", "&2. b.fistrun" }, RecentEntries(form).Take(2));

        Ui.Menu(form, FileMenu, RecentMenu, "最近リストをクリア");
        Assert.Equal(new[] { "&1. a.fistrun", "", "最近リストをクリア" }, RecentEntries(form));
    }

    [Fact]
    public void NextAndPreviousPanelStepThroughFolderByNameAndWrap()
    {
        var a = Board("a.fistrun");
        Board("b.fistrun");
        Board("c.fistrun");
        using var form = StartOn(a);

        Ui.Menu(form, FileMenu, "次のパネル(&E)");
        Assert.StartsWith("b.fistrun", form.Text);
        Ui.Menu(form, FileMenu, "前のパネル(&P)");
        Ui.Menu(form, FileMenu, "前のパネル(&P)");
        Assert.StartsWith("c.fistrun", form.Text);
        Ui.Menu(form, FileMenu, "次のパネル(&E)");
        Assert.StartsWith("a.fistrun", form.Text);
    }

    [Fact]
    public void OpenFolderHandsCurrentFileToExplorer()
    {
        // A recording explorer.exe first on PATH shows what the program hands to Explorer.
        var bin = Directory.CreateDirectory(Path.Combine(_dir, "bin")).FullName;
        var record = Path.Combine(bin, "args.txt");
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), $"#!/bin/sh\necho \"$*\" > {record}\n");
        Process.Start("chmod", $"+x {bin}/explorer.exe")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var board = Board("a.fistrun");
            using var form = StartOn(board);
            Ui.Menu(form, FileMenu, "保存先フォルダを開く(&L)");
            for (var i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(50);
            Thread.Sleep(100);
            Assert.Equal($"/select,{board}", File.ReadAllText(record).Trim());
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
