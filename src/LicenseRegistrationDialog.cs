using System.Drawing;
using System.Windows.Forms;

namespace FistRunner;

/// <summary>
/// ライセンスキー入力ダイアログ。正しいキーで登録・保存して OK で閉じる。
/// 誤ったキー・空欄はメッセージを出して開いたまま。キャンセルは DialogResult.Cancel。
/// </summary>
public sealed class LicenseRegistrationDialog : Form
{
    private readonly LicenseState _state;
    private readonly TextBox _keyBox;

    public LicenseRegistrationDialog(LicenseState state)
    {
        _state = state;
        Text = "ライセンス登録";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ClientSize = new Size(420, 140);

        var label = new Label { Text = "ライセンスキーを入力してください (XXXXX-XXXXX-XXXXX-XXXXX):", AutoSize = true, Location = new Point(12, 20) };
        _keyBox = new TextBox { Location = new Point(12, 54), Width = 396 };
        var ok = new Button { Text = "登録", Location = new Point(252, 96), Width = 75, Height = 30 };
        // OK is not a DialogResult button: a wrong key must leave the dialog open.
        ok.Click += (_, _) => Register();
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(333, 96), Width = 75, Height = 30 };

        Controls.AddRange(new Control[] { label, _keyBox, ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void Register()
    {
        if (!_state.TryRegister(_keyBox.Text))
        {
            MessageBox.Show(this, "ライセンスキーが正しくありません。", "ライセンス登録", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        DialogResult = DialogResult.OK;
    }
}
