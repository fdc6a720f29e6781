/*
 * Starts the Windows Forms application with the main form; --verify starts the self-check without
 * hardware and --verify-device starts it with hardware, both before the message loop runs.
 */
using System;
using System.Windows.Forms;

namespace ImageToolStudio
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form = new MainForm();
            if (Array.IndexOf(args, "--verify") >= 0) form.StartVerification(false);
            if (Array.IndexOf(args, "--verify-device") >= 0) form.StartVerification(true);
            Application.Run(form);
        }
    }
}
