/*
 * Searches the text of every open note as the query is typed and lists the first line of each
 * match; choosing a row calls Highlight on that note. Rows are added to the list box at the same
 * time as their notes are added to results, so a row index is also an index into results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Tfusen
{
    /// <summary>
    /// 開いている付箋を本文で検索し、選んだ付箋を点滅させる
    /// </summary>
    public class SearchForm : Form
    {
        private readonly AppContext appContext;
        private readonly TextBox queryTextBox;
        private readonly ListBox resultListBox;
        private readonly List<FusenForm> results = new List<FusenForm>();

        public SearchForm(AppContext appContext)
        {
            this.appContext = appContext;
            Text = "付箋を検索";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 240);

            queryTextBox = new TextBox { Location = new Point(12, 12), Width = 276 };
            queryTextBox.TextChanged += (s, e) => Search();
            resultListBox = new ListBox { Location = new Point(12, 40), Size = new Size(276, 188) };
            resultListBox.SelectedIndexChanged += (s, e) =>
            {
                // Rebuilding the list in Search clears the selection, which can report an index of
                // -1; that index must not reach results.
                if (resultListBox.SelectedIndex >= 0)
                {
                    results[resultListBox.SelectedIndex].Highlight();
                }
            };

            Controls.Add(queryTextBox);
            Controls.Add(resultListBox);
        }

        private void Search()
        {
            results.Clear();
            resultListBox.Items.Clear();
            string query = queryTextBox.Text;
            if (string.IsNullOrEmpty(query))
            {
                return;
            }

            foreach (var fusen in appContext.OpenFusenList)
            {
                // string.Contains compares ordinally, so the case of the query must match the
                // note.
                string text = fusen.Controls.OfType<RichTextBox>().First().Text;
                if (text.Contains(query))
                {
                    results.Add(fusen);
                    // The row shows the first non-empty line. For example, a note reading
                    // groceries with milk, eggs on its next line is found by eggs and listed as
                    // groceries.
                    resultListBox.Items.Add(text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).First());
                }
            }
        }
    }
}
