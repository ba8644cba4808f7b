/*
 * Parses the arguments, showing a parse error in a message box and quitting, then sets the Api
 * base and runs the main window.
 */
using System;
using System.Windows.Forms;
using WarpSentinel.Scan;
using WarpSentinel.Ui;

namespace WarpSentinel.App
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Options o;
            try { o = Options.Parse(args); }
            catch (ArgumentException e) { MessageBox.Show(e.Message, "Warp Sentinel"); return; }
            Api.Base = o.Api;
            Application.Run(new MainForm(o, Scanner.CreateContext(o)));
        }
    }
}
