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

    [Fact]
    public void ExpiredTrialAtStartWarnsThenCancelEndsProgramAfterSaving()
    {
        WriteTrialStart(DateTime.UtcNow.AddDays(-15));
        var form = new MainForm();
        string? warning = null, dialog = null;

        Ui.Run(() => { form.Show(); Ui.Pump(1500); },
            box => { warning = box.Text; box.DialogResult = DialogResult.OK; },
            registration => { dialog = registration.GetType().Name; registration.DialogResult = DialogResult.Cancel; });

        Assert.Equal("ライセンス登録のお願い", warning);
        Assert.Equal(nameof(LicenseRegistrationDialog), dialog);
        Assert.False(form.Visible);
        Assert.True(File.Exists(AppSettings.SettingsPath));
        Assert.True(File.Exists(AppSettings.DefaultBoardPath));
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
