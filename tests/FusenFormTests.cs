/*
 * Drives a single note through its UI. Double-clicks, key presses and mouse events are raised
 * through the base class, and context menu items are clicked directly. The tests cover edit mode,
 * the commands run by Enter, bold and italic, file path links, pasting, saved window settings,
 * dragging with snapping, and how a note file is read. Each note is either made through
 * CreateNewFusen or written as a file first and then loaded by starting the program.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tfusen.Tests
{
    public class FusenFormTests : FusenTestBase
    {
        /// <summary>
        /// The note's background outside edit mode, as asserted once editing ends; edit mode uses
        /// white.
        /// </summary>
        private static readonly Color Cream = Color.FromArgb(255, 255, 225);

        private static void DoubleClick(FusenForm fusen) => Raise(fusen, "OnDoubleClick", EventArgs.Empty);

        private static void KeyDown(FusenForm fusen, Keys keys) => Raise(TextBoxOf(fusen), "OnKeyDown", new KeyEventArgs(keys));

        private static void Mouse(Control control, string method, int x, int y) =>
            Raise(control, method, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));

        /// <summary>Drags with the left button from a point in the note by (dx, dy) on the screen.</summary>
        private static void Drag(FusenForm fusen, Point from, int dx, int dy)
        {
            // Both the screen cursor and the event coordinates move by (dx, dy), so the drag reads
            // the same whichever of the two the note uses.
            Cursor.Position = fusen.PointToScreen(from);
            Mouse(fusen, "OnMouseDown", from.X, from.Y);
            Cursor.Position = new Point(Cursor.Position.X + dx, Cursor.Position.Y + dy);
            Mouse(fusen, "OnMouseMove", from.X + dx, from.Y + dy);
            Mouse(fusen, "OnMouseUp", from.X + dx, from.Y + dy);
        }

        /// <summary>Types Enter at the end of the note's text in edit mode and returns the text.</summary>
        private static string EnterAtEnd(FusenForm fusen, string text)
        {
            var textBox = TextBoxOf(fusen);
            textBox.Text = text;
            // Caret goes at the end, so Enter acts on the last line.
            textBox.Select(textBox.TextLength, 0);
            KeyDown(fusen, Keys.Enter);
            return textBox.Text;
        }

        [Fact]
        public void DoubleClickTogglesEditModeAndLeavingItSaves()
        {
            var fusen = NewFusen(Start());
            var textBox = TextBoxOf(fusen);

            DoubleClick(fusen);
            Assert.Equal(Color.White.ToArgb(), fusen.BackColor.ToArgb());
            Assert.False(textBox.ReadOnly);
            textBox.Text = "draft";

            DoubleClick(fusen);
            Assert.Equal(Cream.ToArgb(), fusen.BackColor.ToArgb());
            Assert.True(textBox.ReadOnly);
            // Leaving edit mode writes the file at once, so no close or waiting is needed before
            // this assertion.
            Assert.Contains("draft", File.ReadAllText(fusen.filePath));
        }

        [Fact]
        public void EnterReplacesACommandLineByKeywordExpressionOrDateFormat()
        {
            var fusen = NewFusen(Start());
            DoubleClick(fusen);
            DateTime now = DateTime.Now;

            // 1+2*3 gives 7, so multiplication binds first. Only the command line is replaced, and
            // the line above it stays.
            Assert.Equal("total\n1+2*3 = 7", EnterAtEnd(fusen, "total\n=1+2*3"));
            // A paragraph that wraps over several display lines is still one line of the text.
            string wrapped = string.Join(" ", Enumerable.Repeat("words", 40));
            Assert.Equal(wrapped + "\n3+4 = 7", EnterAtEnd(fusen, wrapped + "\n=3+4"));
            // A bare D gives the date as yyyy/MM/dd and w gives the short Japanese weekday. Any
            // other text after = is used as a date format, and = alone is left as it is.
            Assert.Equal(now.ToString("yyyy/MM/dd"), EnterAtEnd(fusen, "=D"));
            Assert.Equal(now.ToString("ddd", new CultureInfo("ja-JP")), EnterAtEnd(fusen, "=w"));
            Assert.Equal(now.ToString("yyyy-MM"), EnterAtEnd(fusen, "=yyyy-MM"));
            Assert.Equal("=", EnterAtEnd(fusen, "="));
        }

        [Fact]
        public void EnterAtTheStartOfALineRunsThePreviousLineAndOnlyInEditMode()
        {
            var fusen = NewFusen(Start());
            var textBox = TextBoxOf(fusen);

            // Outside edit mode, Enter changes nothing.
            Assert.Equal("=2*4", EnterAtEnd(fusen, "=2*4"));
            DoubleClick(fusen);
            textBox.Text = "=2*4\nnext";
            // Index 5 is just past =2*4 and its newline, at the start of next. So the line before
            // the caret runs, and no new line is added.
            textBox.Select(5, 0);
            KeyDown(fusen, Keys.Enter);
            Assert.Equal("2*4 = 8\nnext", textBox.Text);
        }

        [Fact]
        public void CtrlBAndCtrlIToggleTheSelectionStyleInEditModeOnly()
        {
            var fusen = NewFusen(Start(), "word");
            var textBox = TextBoxOf(fusen);
            textBox.Select(0, 4);
            KeyDown(fusen, Keys.Control | Keys.B);
            // The note isn't in edit mode yet, so the shortcut leaves the font as it was.
            Assert.False(textBox.SelectionFont.Bold);

            DoubleClick(fusen);
            textBox.Select(0, 4);
            KeyDown(fusen, Keys.Control | Keys.B);
            KeyDown(fusen, Keys.Control | Keys.I);
            Assert.True(textBox.SelectionFont.Bold);
            Assert.True(textBox.SelectionFont.Italic);
            KeyDown(fusen, Keys.Control | Keys.B);
            Assert.False(textBox.SelectionFont.Bold);
        }

        [Fact]
        public void ExistingPathIsALinkThatOpensExplorerAndAMissingOneStaysPlain()
        {
            // Under Mono a name with a drive letter is one file of that name in the working folder.
            const string path = @"C:\tfusen_link.txt";
            string fakeExplorerDir = Path.Combine(Path.GetTempPath(), "tfusen_explorer");
            string argsFile = Path.Combine(fakeExplorerDir, "args");
            Directory.CreateDirectory(fakeExplorerDir);
            // A shell script named explorer.exe records the arguments it gets in argsFile. It is
            // found first because its folder is put ahead of PATH below.
            File.WriteAllText(Path.Combine(fakeExplorerDir, "explorer.exe"), $"#!/bin/sh\nprintf '%s' \"$@\" > {argsFile}\n");
            File.WriteAllText(path, "");
            string oldPath = Environment.GetEnvironmentVariable("PATH");
            try
            {
                System.Diagnostics.Process.Start("chmod", $"+x {fakeExplorerDir}/explorer.exe").WaitForExit();
                Environment.SetEnvironmentVariable("PATH", fakeExplorerDir + ":" + oldPath);
                // The first path does not exist and must stay plain; the second was just created
                // and must become a link.
                WriteNoteFile("fusen_p.txt", $"Left:50\nTop:50\nWidth:400\n---\nD:\\nowhere.txt\n{path}");
                var fusen = Start().OpenFusenList.Single();
                var textBox = TextBoxOf(fusen);
                int linkStart = textBox.Text.IndexOf(path);

                textBox.Select(0, 3);
                Assert.NotEqual(Color.Blue.ToArgb(), textBox.SelectionColor.ToArgb());
                textBox.Select(linkStart, path.Length);
                Assert.Equal(Color.Blue.ToArgb(), textBox.SelectionColor.ToArgb());
                Assert.True(textBox.SelectionFont.Underline);

                Point onLink = textBox.GetPositionFromCharIndex(linkStart + 3);
                // Clicks a point a little inside the fourth character of the link, so the click
                // lands on the link text.
                Mouse(textBox, "OnMouseClick", onLink.X + 1, onLink.Y + 2);
                // The process runs on its own, so the test polls for its output for up to 50 × 100
                // ms = 5 seconds.
                for (int i = 0; i < 50 && !File.Exists(argsFile); i++) Pump(100);
                // explorer.exe /select,"C:\..." gets its argument with the quotes taken off.
                Assert.Equal("/select," + path, File.ReadAllText(argsFile).Trim());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
                File.Delete(path);
                Directory.Delete(fakeExplorerDir, true);
            }
        }

        [Fact]
        public void PasteAsTextInsertsTheClipboardText()
        {
            var fusen = NewFusen(Start(), "list: ");
            Clipboard.SetText("pasted words");

            MenuItem(fusen, "テキストとして貼り付け").PerformClick();

            Assert.Equal("list: pasted words", TextBoxOf(fusen).Text);
        }

        [Fact]
        public void TopMostPositionLockAndOpacityAreSavedAndComeBack()
        {
            var fusen = NewFusen(Start());
            MenuItem(fusen, "最前面に固定").PerformClick();
            MenuItem(fusen, "位置を固定").PerformClick();
            // Opacity is chosen from the 透明度 submenu; its 70% item gives 0.7, compared to two
            // decimal places.
            MenuItem(fusen, "透明度").DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "70%").PerformClick();
            Assert.True(fusen.TopMost);
            Assert.Equal(0.7, fusen.Opacity, 2);
            // Closing saves the settings, and the new Start reads them back from that file alone.
            fusen.Close();

            var restored = Start().OpenFusenList.Single();
            Assert.True(restored.TopMost);
            Assert.True(MenuItem(restored, "位置を固定").Checked);
            Assert.Equal(0.7, restored.Opacity, 2);
        }

        [Fact]
        public void DraggingMovesAndResizesWithSnappingUntilThePositionIsLocked()
        {
            // Two 200 × 150 notes sit side by side: the left one spans x 100 to 300, the other 350
            // to 550.
            WriteNoteFile("fusen_1.txt", "Left:100\nTop:100\nWidth:200\nHeight:150\n---\none");
            WriteNoteFile("fusen_2.txt", "Left:350\nTop:100\nWidth:200\nHeight:150\n---\ntwo");
            var fusen = Start().OpenFusenList.Single(f => f.Left == 100);

            // Right edge 342 snaps to the other note's left edge 350; top 103 snaps back to 100.
            Drag(fusen, new Point(100, 75), 42, 3);
            Assert.Equal(new Rectangle(150, 100, 200, 150), fusen.Bounds);

            // A corner drag moves only its edges: right 544 snaps to the other note's right 550.
            Drag(fusen, new Point(198, 148), 194, 20);
            // The bottom moves from 250 to 250 + 20 = 270 and stays there, so the height grows
            // from 150 to 170. The left and top edges stay at 150 and 100.
            Assert.Equal(new Rectangle(150, 100, 400, 170), fusen.Bounds);

            MenuItem(fusen, "位置を固定").PerformClick();
            // Once the position is locked, the same kind of drag leaves the bounds unchanged.
            Drag(fusen, new Point(100, 75), 30, 30);
            Assert.Equal(new Rectangle(150, 100, 400, 170), fusen.Bounds);
        }

        [Fact]
        public void SavedFileIsReadWithAnyKeyOrderDefaultSizeAndPlainBody()
        {
            // The file has keys in any order, a zero Height, no Width, a Color key that does not
            // set the background, a line with no colon, and a second --- inside the body.
            WriteNoteFile("fusen_r.txt", "Opacity:0.9\nHeight:0\nColor:1,2,3\nnot a key\nBackColor:200,220,240\nTop:120\nLeft:130\n---\nplain body\n---\nsecond");

            var fusen = Start().OpenFusenList.Single();

            // A missing Width and a zero Height both fall back to 250 × 200.
            Assert.Equal(new Rectangle(130, 120, 250, 200), fusen.Bounds);
            Assert.Equal(Color.FromArgb(200, 220, 240).ToArgb(), fusen.BackColor.ToArgb());
            Assert.Equal(0.9, fusen.Opacity, 2);
            // Only the first --- ends the header. TrimEnd allows for trailing whitespace after the
            // body.
            Assert.Equal("plain body\n---\nsecond", TextBoxOf(fusen).Text.TrimEnd());
        }
    }
}
