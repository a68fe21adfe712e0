/*
 * Builds a fixed-size one-line prompt whose buttons carry DialogResult values. When it is shown
 * with ShowDialog, it closes with OK or Cancel, and the typed text stays readable through
 * InputText.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Tfusen
{
    /// <summary>
    /// 一行入力用の小さなモーダルダイアログ（Enter = OK, Esc = キャンセル）
    /// </summary>
    public class InputBox : Form
    {
        private readonly TextBox inputTextBox;

        public string InputText => inputTextBox.Text;

        public InputBox(string title, string prompt)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(320, 110);

            var promptLabel = new Label { Text = prompt, Location = new Point(12, 12), AutoSize = true };
            inputTextBox = new TextBox { Location = new Point(12, 36), Width = 296 };
            // The buttons end at x = 233 + 75 = 308, which is the text box's right edge (12 +
            // 296). That leaves a 12-pixel margin on the right of the 320-wide client area, the
            // same as on the left.
            var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(152, 72), Size = new Size(75, 28) };
            var cancelButton = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Location = new Point(233, 72), Size = new Size(75, 28) };

            Controls.AddRange(new Control[] { promptLabel, inputTextBox, okButton, cancelButton });
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }
    }
}
