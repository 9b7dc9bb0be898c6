/*
 * Shows a modal editor for one script item's label, text colour and bold, underline and reverse
 * flags, and returns an edited copy on OK or null on cancel. The copy is built before the form
 * opens. The colour buttons update a shared nullable pickedColor together with the swatch. All
 * control values are written to the copy only after ShowDialog returns OK, so the properties of
 * source are never assigned here.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FistRunner;

/// <summary>
/// スクリプト行のラベル / 文字色 / 表示属性を編集するダイアログ。
/// </summary>
public static class ScriptLabelDialog
{
    public static RunnerItem? Edit(IWin32Window owner, RunnerItem source, string defaultTextColor, bool addMode)
    {
        // A fresh RunnerItem is edited instead of source, so a cancelled dialog leaves the
        // caller's object untouched; a null source starts from the default property values.
        var item = source is null
            ? new RunnerItem()
            : new RunnerItem
            {
                Label = source.Label,
                Script = source.Script,
                TextColor = source.TextColor,
                Bold = source.Bold,
                Underline = source.Underline,
                ReverseColors = source.ReverseColors,
            };

        using var form = new Form
        {
            Text = addMode ? "スクリプト追加" : "スクリプト ラベル / 色 / 属性編集",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false,
            ClientSize = new Size(500, 240),
        };

        var labelL = new Label { Text = "スクリプト名", AutoSize = true, Location = new Point(14, 18) };
        var labelBox = new TextBox { Text = item.Label, Location = new Point(120, 15), Width = 360 };

        var colorL = new Label { Text = "文字色", AutoSize = true, Location = new Point(14, 55) };
        // A null pickedColor means no explicit colour: the swatch then shows defaultTextColor, and
        // null is saved back to TextColor. A stored value such as "#FF0000" is parsed and becomes
        // both pickedColor and the initial swatch colour.
        Color? pickedColor = string.IsNullOrEmpty(item.TextColor) ? null : ColorTranslator.FromHtml(item.TextColor!);
        var initial = pickedColor ?? ColorTranslator.FromHtml(defaultTextColor);
        var colorSwatch = new Panel
        {
            Location = new Point(120, 53), Size = new Size(60, 22),
            BackColor = initial, BorderStyle = BorderStyle.FixedSingle,
        };
        var colorBtn = new Button { Text = "色を選択...", Location = new Point(190, 49), Width = 100, Height = 28 };
        var resetBtn = new Button { Text = "既定に戻す", Location = new Point(295, 49), Width = 100, Height = 28 };

        colorBtn.Click += (_, _) =>
        {
            // The picker opens on the swatch's current colour, so it starts from either the last
            // pick or the default.
            using var dlg = new ColorDialog { Color = colorSwatch.BackColor, FullOpen = true };
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                pickedColor = dlg.Color;
                colorSwatch.BackColor = dlg.Color;
            }
        };
        resetBtn.Click += (_, _) =>
        {
            // Clearing the value instead of storing the default keeps the item following
            // defaultTextColor. Picking a colour that equals the default saves it explicitly
            // instead.
            pickedColor = null;
            colorSwatch.BackColor = ColorTranslator.FromHtml(defaultTextColor);
        };

        var boldCheck = new CheckBox { Text = "太字", Checked = item.Bold, AutoSize = true, Location = new Point(120, 90) };
        var underlineCheck = new CheckBox { Text = "下線 (強調マーカー)", Checked = item.Underline, AutoSize = true, Location = new Point(200, 90) };
        var reverseCheck = new CheckBox
        {
            Text = "リバース (頻出強調)",
            Checked = item.ReverseColors,
            AutoSize = true,
            Location = new Point(120, 115),
        };

        var note = new Label
        {
            Text = "スクリプト本文 (Ncmd1.txt) はスクリプト項目を右クリック →「編集」で開きます (左クリックは即時実行)。",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Font = new Font("Yu Gothic UI", 8.5f, FontStyle.Italic),
            MaximumSize = new Size(460, 0),
            Location = new Point(20, 155),
        };

        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(320, 195), Width = 80, Height = 32 };
        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(408, 195), Width = 80, Height = 32 };

        form.Controls.AddRange(new Control[]
        {
            labelL, labelBox, colorL, colorSwatch, colorBtn, resetBtn,
            boldCheck, underlineCheck, reverseCheck, note, ok, cancel,
        });
        // AcceptButton and CancelButton map Enter and Esc to the OK and Cancel buttons, whose
        // DialogResult values close the form.
        form.AcceptButton = ok; form.CancelButton = cancel;

        // Controls are read after ShowDialog returns but before the using declaration disposes the
        // form at method exit.
        if (form.ShowDialog(owner) != DialogResult.OK) return null;

        item.Label = labelBox.Text;
        // A picked Color is converted back to an HTML colour string, so FromHtml can read it again
        // the next time the dialog opens.
        item.TextColor = pickedColor.HasValue ? ColorTranslator.ToHtml(pickedColor.Value) : null;
        item.Bold = boldCheck.Checked;
        item.Underline = underlineCheck.Checked;
        item.ReverseColors = reverseCheck.Checked;
        return item;
    }
}
