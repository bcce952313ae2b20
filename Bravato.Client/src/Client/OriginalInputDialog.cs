using System.Drawing;
using System.Windows.Forms;
using Bravato.Ui;

namespace Bravato.Client {
/// <summary>
/// A one-line text prompt. Ask returns the text on OK and null when cancelled or closed.
/// </summary>
public static class OriginalInputDialog {
    public static string Ask(IWin32Window owner, string title, string prompt, string value) {
        using (var form = new Form { Text = title, ClientSize = new Size(320, 112), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false }) {
            var text = new LightTextBox { Text = value, Bounds = new Rectangle(12, 36, 296, 24) };
            var ok = new LightButton { Text = "确定", Bounds = new Rectangle(146, 74, 76, 26), DialogResult = DialogResult.OK };
            var cancel = new LightButton { Text = "取消", Bounds = new Rectangle(232, 74, 76, 26), DialogResult = DialogResult.Cancel };
            form.Controls.AddRange(new Control[] { new Label { Text = prompt, AutoSize = true, Left = 12, Top = 12 }, text, ok, cancel });
            form.AcceptButton = ok; form.CancelButton = cancel;
            return form.ShowDialog(owner) == DialogResult.OK ? text.Text : null;
        }
    }
}
}
