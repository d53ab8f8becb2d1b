using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("RepairZip.Tests")]

namespace PrinoVex.Zip
{
    static class Program
    {
        /// <summary>
        /// Shows the splash while the main window is made, then runs the main window.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Splash splash = new Splash();
            splash.Show();
            // Lets the splash paint before the MainForm constructor occupies the UI thread.
            Application.DoEvents();
            MainForm mainForm = new MainForm();
            // The splash is closed before Run, so only the main window has the message loop.
            splash.Close();
            Application.Run(mainForm);
        }
    }
}
