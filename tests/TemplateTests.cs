/*
 * Covers templates: saving a note as one, listing them in the テンプレートから新規作成 submenu, making a note
 * from one, reporting a failed save, and deleting one in TemplateManagerForm. The submenu is
 * filled through its protected OnDropDownShow, which the tests run by reflection in place of
 * opening the menu on screen.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Tfusen.Tests
{
    public class TemplateTests : FusenTestBase
    {
        private static ToolStripMenuItem OpenTemplatesMenu(FusenForm fusen)
        {
            var templatesMenu = MenuItem(fusen, "テンプレートから新規作成");
            typeof(ToolStripDropDownItem).GetMethod("OnDropDownShow", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(templatesMenu, new object[] { System.EventArgs.Empty });
            return templatesMenu;
        }

        [Fact]
        public void SavedTemplateHasNoPlaceAndIsListedByASubmenuFirstOpenedEmpty()
        {
            var fusen = NewFusen(Start(), "weekly report");
            var templatesMenu = OpenTemplatesMenu(fusen);
            // With no templates yet, the submenu holds one disabled entry.
            Assert.False(templatesMenu.DropDownItems[0].Enabled);

            // Saving as a template writes _templates/report.txt without the note's screen
            // position.
            fusen.SaveToFile(true, "report");

            string[] lines = File.ReadAllLines(Path.Combine(TemplateDir, "report.txt"));
            Assert.DoesNotContain(lines, l => l.StartsWith("Left:") || l.StartsWith("Top:"));
            Assert.True(templatesMenu.Enabled);
            // Opening the submenu again refills it from the folder, so the disabled entry is
            // replaced by the template's name.
            OpenTemplatesMenu(fusen);
            Assert.Equal("report", templatesMenu.DropDownItems.Cast<ToolStripItem>().Single().Text);
        }

        [Fact]
        public void SaveAsTemplateThatCannotBeWrittenShowsTheErrorAndNoSuccess()
        {
            var context = Start();
            var fusen = NewFusen(context, "weekly report");
            WriteNoteFile("_templates", ""); // a file where the folder should be: an IOException
            var shownBoxes = new List<string>();
            // A WinForms timer ticks on the UI thread even while a modal dialog runs its own loop.
            // That lets it answer the dialogs that PerformClick below waits on.
            using var answerDialogs = new Timer { Interval = 100 };
            answerDialogs.Tick += (s, e) =>
            {
                // Every window other than the main window and the notes is a dialog shown by the
                // save.
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f != context.MainForm && !(f is FusenForm)).ToList())
                {
                    if (dialog is InputBox)
                    {
                        dialog.Controls.OfType<TextBox>().Single().Text = "report";
                        // Setting DialogResult closes the modal InputBox with OK, as pressing its
                        // OK button would.
                        dialog.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        // Other dialogs are recorded by title and then closed.
                        shownBoxes.Add(dialog.Text);
                        dialog.Close();
                    }
                }
            };
            answerDialogs.Start();

            MenuItem(fusen, "テンプレートとして保存...").PerformClick();

            // After the name prompt, exactly one dialog appears: the error, with no success
            // message.
            Assert.Equal(new[] { "保存エラー" }, shownBoxes);
        }

        [Fact]
        public void NoteFromTemplateCarriesItsTextAndIsSavedToItsOwnFile()
        {
            string template = WriteNoteFile(Path.Combine("_templates", "todo.txt"), "Width:300\nHeight:150\n---\nTODO:");
            var context = Start();
            var origin = NewFusen(context);

            OpenTemplatesMenu(origin).DropDownItems[0].PerformClick();
            // The new note is appended last, separate from the note whose menu was used.
            var fromTemplate = context.OpenFusenList.Last();
            Assert.NotSame(origin, fromTemplate);
            Assert.Equal("TODO:", TextBoxOf(fromTemplate).Text.TrimEnd());
            Assert.Equal(300, fromTemplate.Width);
            fromTemplate.Close();

            // The template file is unchanged, and closing wrote the new note to a fusen_ file of
            // its own.
            Assert.Equal("Width:300\nHeight:150\n---\nTODO:", File.ReadAllText(template));
            Assert.Contains("TODO:", File.ReadAllText(Directory.GetFiles(DataDir, "fusen_*.txt").Single()));
        }

        [Fact]
        public void ManagerDeletesTheChosenTemplate()
        {
            WriteNoteFile(Path.Combine("_templates", "a.txt"), "---\na");
            WriteNoteFile(Path.Combine("_templates", "b.txt"), "---\nb");
            using var manager = new TemplateManagerForm();
            manager.Show();
            var list = manager.Controls.OfType<ListBox>().Single();
            var deleteButton = manager.Controls.OfType<Button>().Single();

            Assert.Equal(new[] { "a", "b" }, list.Items.Cast<string>());
            // With nothing selected, the first click deletes nothing.
            deleteButton.PerformClick();
            list.SelectedItem = "b";
            deleteButton.PerformClick();

            Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(TemplateDir).Select(Path.GetFileName));
            Assert.Equal(new[] { "a" }, list.Items.Cast<string>());
        }
    }
}
