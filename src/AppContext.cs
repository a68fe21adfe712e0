/*
 * Runs the program around a small main window whose 「+」 button opens a new note, and keeps the
 * list of open notes that SearchForm reads. On start it opens one note for each .txt file directly
 * in FusenData beside the executable. Closing the main window first closes every listed note, and
 * then, as ApplicationContext does for its MainForm, the message loop ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Tfusen
{
    /// <summary>
    /// Owns the main window (the 「+」 button) and every open note. Closing the main window closes
    /// the notes, each of which saves itself, and ends the program.
    /// </summary>
    public class AppContext : ApplicationContext
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Open notes in the order they were added. SearchForm walks this list, so a note missing
        /// from it can't be found by search.
        /// </summary>
        public List<FusenForm> OpenFusenList { get; } = new List<FusenForm>();

        public AppContext()
        {
            var addButton = new Button
            {
                Text = "+",
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericSansSerif, 20F, FontStyle.Bold)
            };
            addButton.Click += (s, e) => CreateNewFusen(null);

            MainForm = new Form
            {
                Text = "Tfusen",
                ClientSize = new Size(80, 80),
                FormBorderStyle = FormBorderStyle.FixedToolWindow,
                MaximizeBox = false
            };
            MainForm.Controls.Add(addButton);
            MainForm.FormClosing += (s, e) =>
            {
                // Iterates over a copy, because if closing a note removes it from OpenFusenList,
                // enumerating the live list would throw.
                foreach (var fusen in OpenFusenList.ToList())
                {
                    fusen.Close();
                }
            };

            // 起動時の復元：FusenData直下の付箋ファイルを開く（_templates, _deletedは対象外）
            string dataDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FusenData");
            if (Directory.Exists(dataDir))
            {
                // GetFiles without a SearchOption reads only the top folder, and that is what
                // keeps the subfolders out.
                foreach (string path in Directory.GetFiles(dataDir, "*.txt"))
                {
                    ShowFusen(new FusenForm(path));
                }
            }
        }

        public void AddFusen(FusenForm fusen)
        {
            // Adding the same note twice still leaves a single entry, so one Remove later takes it
            // out completely.
            if (!OpenFusenList.Contains(fusen))
            {
                OpenFusenList.Add(fusen);
            }
        }

        public void RemoveFusen(FusenForm fusen)
        {
            OpenFusenList.Remove(fusen);
        }

        public void CreateNewFusen(FusenForm origin)
        {
            ShowFusen(new FusenForm());
        }

        public void CreateFusenFromTemplate(string path)
        {
            new FusenForm(path, this).Show();
        }

        public void OpenSearchForm()
        {
            new SearchForm(this).Show();
        }

        private void ShowFusen(FusenForm fusen)
        {
            fusen.AppContext = this;
            fusen.Show();
        }
    }
}
