using System.Diagnostics;
using System.Text.Json;

namespace FistRunner.Tests;

/// <summary>Job 2: the 14-day trial, the key check and the registration dialog.</summary>
public class LicenseTests
{
    public LicenseTests() => Ui.CleanDataDir();

    private static void WriteTrialStart(DateTime startUtc) =>
        File.WriteAllText(LicenseState.StatePath, JsonSerializer.Serialize(new { TrialStartUtc = startUtc, LicenseKey = (string?)null }));

    [Fact]
    public void FirstStartBeginsTrialAndKeepsItsStart()
    {
        var state = LicenseState.LoadOrInitialize();

        Assert.Equal(14, state.TrialDaysRemaining);
        Assert.False(state.IsTrialExpired);
        Assert.False(state.IsRegistered);
        Assert.Equal(state.TrialStartUtc, LicenseState.LoadOrInitialize().TrialStartUtc);
    }

    [Fact]
    public void TrialCountsDownAndExpiresAfterFourteenDays()
    {
        WriteTrialStart(DateTime.UtcNow.AddDays(-3.5));
        Assert.Equal(11, LicenseState.LoadOrInitialize().TrialDaysRemaining);

        WriteTrialStart(DateTime.UtcNow.AddDays(-15));
        var expired = LicenseState.LoadOrInitialize();
        Assert.True(expired.IsTrialExpired);
        Assert.Equal(0, expired.TrialDaysRemaining);
        using var form = new MainForm();
        Assert.DoesNotContain("トライアル", form.Text);
    }

    [Theory]
    [InlineData("")]
    [InlineData("ABCDE-FGHIJ-KLMNO-PQRST")]
    [InlineData("not a key")]
    public void WrongOrEmptyKeyIsRefusedAndNothingIsSaved(string key)
    {
        WriteTrialStart(DateTime.UtcNow.AddDays(-15));
        var state = LicenseState.LoadOrInitialize();

        Assert.False(state.TryRegister(key));
        Assert.False(state.IsRegistered);
        Assert.False(LicenseState.LoadOrInitialize().IsRegistered);
    }

    [Fact]
    public void EditedStateFileDoesNotRegister()
    {
        File.WriteAllText(LicenseState.StatePath, JsonSerializer.Serialize(new { TrialStartUtc = DateTime.UtcNow.AddDays(-30), LicenseKey = "AAAAA-BBBBB-CCCCC-DDDDD", IsRegistered = true }));

        Assert.False(LicenseState.LoadOrInitialize().IsRegistered);
    }

    /// <summary>Waits for a window of the started program and answers it with a key, as a user would.</summary>
    private static void Answer(string title, byte key)
    {
        var window = nint.Zero;
        for (var i = 0; i < 300 && window == nint.Zero; i++)
        {
            Thread.Sleep(100);
            window = WindowCommands.FindByTitle(title);
        }
        Assert.True(WindowHelper.Activate(window), title);
        Thread.Sleep(300);
        NativeMethods.keybd_event(key, 0, 0, nuint.Zero);
        NativeMethods.keybd_event(key, 0, NativeMethods.KEYEVENTF_KEYUP, nuint.Zero);
    }

    [Fact]
    public void ExpiredTrialAtStartWarnsThenCancelEndsProgramAfterSaving()
    {
        // The program runs in a process of its own: Application.Exit would end this one's dialogs.
        var home = Path.Combine(AppSettings.DefaultDataDir, "expired-home");
        var dataDir = Directory.CreateDirectory(Path.Combine(home, "FistRunner")).FullName;
        File.WriteAllText(Path.Combine(dataDir, "license.json"), JsonSerializer.Serialize(new { TrialStartUtc = DateTime.UtcNow.AddDays(-15) }));
        var start = new ProcessStartInfo("mono", $"\"{typeof(MainForm).Assembly.Location}\"") { UseShellExecute = false };
        start.EnvironmentVariables["HOME"] = home;

        using var program = Process.Start(start)!;
        try
        {
            Answer("ライセンス登録のお願い", 0x0D);
            while (WindowCommands.FindByTitle("ライセンス登録のお願い") != nint.Zero) Thread.Sleep(100);
            Answer("ライセンス登録", 0x1B);
            Assert.True(program.WaitForExit(20000));
        }
        finally { if (!program.HasExited) program.Kill(); }

        Assert.True(File.Exists(Path.Combine(dataDir, "settings.json")));
        Assert.True(File.Exists(Path.Combine(dataDir, "default.fistrun")));
    }

    [Fact]
    public void DialogRefusesWrongKeyWithMessageAndStaysOpenUntilCancel()
    {
        var state = LicenseState.LoadOrInitialize();
        using var dialog = new LicenseRegistrationDialog(state);
        DialogResult result = DialogResult.None;
        string? messageCaption = null;
        var stillOpen = false;

        Ui.Run(() => result = dialog.ShowDialog(),
            Ui.Enter("WRONG-WRONG-WRONG-WRONG"),
            message => { messageCaption = message.Text; message.DialogResult = DialogResult.OK; },
            again => { stillOpen = again == dialog; again.DialogResult = DialogResult.Cancel; });

        Assert.Equal("ライセンス登録", messageCaption);
        Assert.True(stillOpen);
        Assert.Equal(DialogResult.Cancel, result);
        Assert.False(state.IsRegistered);
    }
}
