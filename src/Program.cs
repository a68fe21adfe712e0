/*
 * Starts the message loop on AppContext, which ends when its main window closes.
 */
using System;
using System.Windows.Forms;

namespace Tfusen
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new AppContext());
        }
    }
}
