/*
 * Shows a modal single-line text prompt and returns the entered text on OK or null on cancel. An
 * empty string means OK with empty input, so callers can tell the two cases apart.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FistRunner;

/// <summary>
/// テキスト入力用の共通モーダルダイアログ。
/// </summary>
public static class SimpleInputDialog
{
    public static string? Prompt(IWin32Window owner, string title, string prompt, string defaultValue = "")
    {
        using var form = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(360, 130),
        };

        var label = new Label { Text = prompt, AutoSize = true, Location = new Point(12, 12) };
        var box = new TextBox { Text = defaultValue, Location = new Point(12, 40), Width = 336 };

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 78), Width = 75, Height = 30 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(273, 78), Width = 75, Height = 30 };

        form.Controls.AddRange(new Control[] { label, box, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // The text is read while the return value is evaluated, before the using declaration
        // disposes the form and its text box.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}
