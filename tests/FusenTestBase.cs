using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tfusen.Tests
{
    /// <summary>
    /// Starts the program as Program.Main does and drives its windows as the user would. Notes are
    /// saved beside the test runner's exe, so every test starts and ends with no FusenData there.
    /// </summary>
    public abstract class FusenTestBase : IDisposable
    {
        protected static readonly string DataDir = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "FusenData");
        protected static readonly string TemplateDir = Path.Combine(DataDir, "_templates");

        protected FusenTestBase() => DeleteData();

        public void Dispose()
        {
            // Closed, not only disposed: a note's pending autosave would otherwise write into a later test's FusenData.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Close();
                form.Dispose();
            }
            DeleteData();
        }

        private static void DeleteData()
        {
            if (Directory.Exists(DataDir))
            {
                Directory.Delete(DataDir, true);
            }
        }

        /// <summary>What Application.Run(new AppContext()) does before its message loop.</summary>
        protected static AppContext Start()
        {
            var context = new AppContext();
            context.MainForm.Show();
            Pump(100);
            return context;
        }

        protected static FusenForm NewFusen(AppContext context, string text = null)
        {
            context.CreateNewFusen(null);
            var fusen = context.OpenFusenList.Last();
            if (text != null)
            {
                TextBoxOf(fusen).Text = text;
            }
            return fusen;
        }

        protected static string WriteNoteFile(string name, string content)
        {
            string path = Path.Combine(DataDir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        protected static RichTextBox TextBoxOf(Form fusen) => fusen.Controls.OfType<RichTextBox>().Single();

        protected static ToolStripMenuItem MenuItem(FusenForm fusen, string text) =>
            fusen.ContextMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);

        /// <summary>Raises a control's protected On... event method, as the window does.</summary>
        protected static void Raise(Control control, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
                .Invoke(control, new object[] { e });
        }

        protected static void Pump(int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
    }
}
