/*
 * Lists the .txt templates in the _templates folder beside the executable, sorted and shown by
 * name without extension, and deletes the selected one. Each entry maps back to its file by adding
 * .txt to the name. The list is reloaded from disk after every deletion so it keeps matching the
 * folder.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Tfusen
{
    /// <summary>
    /// FusenData/_templates のテンプレートを一覧し、選んだものを削除する
    /// </summary>
    public class TemplateManagerForm : Form
    {
        private readonly ListBox templateListBox;
        private readonly string templateDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FusenData", "_templates");

        public TemplateManagerForm()
        {
            Text = "テンプレートの管理";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(260, 240);

            templateListBox = new ListBox { Location = new Point(12, 12), Size = new Size(236, 180) };
            var deleteButton = new Button { Text = "削除", Location = new Point(173, 202), Size = new Size(75, 28) };
            deleteButton.Click += (s, e) => DeleteSelectedTemplate();

            Controls.Add(templateListBox);
            Controls.Add(deleteButton);
            LoadTemplates();
        }

        private void LoadTemplates()
        {
            templateListBox.Items.Clear();
            // A missing folder just leaves the list empty.
            if (Directory.Exists(templateDir))
            {
                // OrderBy makes the list order independent of the order the file system returns.
                foreach (var file in Directory.GetFiles(templateDir, "*.txt").OrderBy(f => f))
                {
                    templateListBox.Items.Add(Path.GetFileNameWithoutExtension(file));
                }
            }
        }

        private void DeleteSelectedTemplate()
        {
            // With nothing selected, SelectedItem is null, the pattern fails, and the button does
            // nothing.
            if (templateListBox.SelectedItem is not string name)
            {
                return;
            }
            File.Delete(Path.Combine(templateDir, name + ".txt"));
            LoadTemplates();
        }
    }
}
