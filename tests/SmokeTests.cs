namespace FistRunner.Tests;

public class SmokeTests
{
    [Fact]
    public void DataDirIsScratch()
    {
        Assert.StartsWith("/tmp/FistRunner.Tests/home", FistRunner.AppSettings.DefaultDataDir);
        using var f = new MainForm();
        Assert.Contains("FistRunner 2026-v001.02", f.Text);
    }
}
