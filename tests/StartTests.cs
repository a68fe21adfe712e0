/*
 * Checks that notes survive a restart through their files in FusenData, that files in _templates
 * and _deleted are not opened as notes, and what peeling does to a note's file.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace Tfusen.Tests
{
    public class StartTests : FusenTestBase
    {
        [Fact]
        public void NewFusenIsSavedWhenTheMainWindowClosesAndRestoredAtTheNextStart()
        {
            var context = Start();
            var fusen = NewFusen(context, "shopping list");
            fusen.Location = new Point(120, 90);

            // Closing the main window closes each open note, and so saves it, before the test
            // reads the folder.
            context.MainForm.Close();

            string saved = Directory.GetFiles(DataDir, "fusen_*.txt").Single();
            Assert.Contains("Left:120", File.ReadAllLines(saved));
            // Templates and deleted notes are not notes of their own.
            WriteNoteFile(Path.Combine("_templates", "t.txt"), "---\ntemplate");
            WriteNoteFile(Path.Combine("_deleted", "d.txt"), "---\ndeleted");

            // Single proves that the template and deleted files were not loaded as notes.
            var restored = Start().OpenFusenList.Single();
            Assert.Equal("shopping list", TextBoxOf(restored).Text.TrimEnd());
            Assert.Equal(new Point(120, 90), restored.Location);
        }

        [Fact]
        public void PeelingMovesANoteWithTextToDeletedAndRemovesAnEmptyOne()
        {
            string withText = WriteNoteFile("fusen_a.txt", "Left:10\nTop:10\n---\nkeep me");
            string empty = WriteNoteFile("fusen_b.txt", "Left:300\nTop:10\n---\n");
            var context = Start();

            foreach (var fusen in context.OpenFusenList.ToList())
            {
                MenuItem(fusen, "はがす").PerformClick();
            }

            Assert.Empty(context.OpenFusenList);
            Assert.False(File.Exists(withText));
            Assert.False(File.Exists(empty));
            // The note with text keeps its file name under _deleted; the empty one leaves no file
            // anywhere.
            Assert.Equal(new[] { "fusen_a.txt" }, Directory.GetFiles(Path.Combine(DataDir, "_deleted")).Select(Path.GetFileName));
        }
    }
}
