using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FistRunner;

/// <summary>
/// ライセンス状態。初回起動日から 14 日間のトライアルと、登録済みライセンスキーを
/// Documents\FistRunner\license.json に保存する。
/// </summary>
public sealed class LicenseState
{
    private const int TrialDays = 14;

    /// <summary>状態ファイルの保存先。</summary>
    public static readonly string StatePath = Path.Combine(AppSettings.DefaultDataDir, "license.json");

    /// <summary>トライアル開始日時 (UTC)。初回起動時に記録する。</summary>
    public DateTime TrialStartUtc { get; set; }

    /// <summary>登録されたライセンスキー。未登録は null。</summary>
    public string? LicenseKey { get; set; }

    /// <summary>保存されたキーも読むたびに検査する (ファイルを書き換えただけでは登録済みにならない)。</summary>
    [JsonIgnore]
    public bool IsRegistered => IsValidKey(LicenseKey);

    [JsonIgnore]
    public bool IsTrialExpired => DateTime.UtcNow - TrialStartUtc >= TimeSpan.FromDays(TrialDays);

    /// <summary>トライアル残り日数 (期限後は 0)。</summary>
    [JsonIgnore]
    public int TrialDaysRemaining => Math.Max(0, TrialDays - (int)(DateTime.UtcNow - TrialStartUtc).TotalDays);

    /// <summary>状態ファイルを読み込む。初回 (ファイルなし) はトライアルを今から開始して保存する。</summary>
    public static LicenseState LoadOrInitialize()
    {
        if (File.Exists(StatePath))
            return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(StatePath), AppSettings.JsonOptions) ?? new LicenseState();
        var state = new LicenseState { TrialStartUtc = DateTime.UtcNow };
        state.Save();
        return state;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(this, AppSettings.JsonOptions));
    }

    /// <summary>キーが正しければ登録して保存し true。正しくなければ何も変えずに false。</summary>
    public bool TryRegister(string key)
    {
        var normalized = key.Trim().ToUpperInvariant();
        if (!IsValidKey(normalized)) return false;
        LicenseKey = normalized;
        Save();
        return true;
    }

    /// <summary>
    /// キー形式: XXXXX-XXXXX-XXXXX-CCCCC。CCCCC は先頭 3 組に対する SHA-256 の先頭 5 桁 (16 進大文字)。
    /// </summary>
    private static bool IsValidKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        var groups = key!.Split('-');
        if (groups.Length != 4 || groups.Any(g => g.Length != 5)) return false;
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("FistRunner:" + groups[0] + groups[1] + groups[2]));
        var expected = BitConverter.ToString(hash).Replace("-", "").Substring(0, 5);
        return string.Equals(groups[3], expected, StringComparison.Ordinal);
    }
}
