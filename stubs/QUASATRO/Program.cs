// Stand-in for the app that Setup installs, which is not part of this project: a plain window
// titled with the app's name, so that Setup has an exe to install and start, and the uninstaller
// a process to stop.
using System;
using System.Windows.Forms;

namespace EvnoBex.Stubs
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form { Text = "QUASATRO" });
        }
    }
}
