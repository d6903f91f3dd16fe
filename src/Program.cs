using System;
using System.IO;
using System.Windows.Forms;

namespace SolmeRix
{
    static class Program
    {
        /// <summary>
        /// Starts the workstation. The first argument names the site-settings file to load; without
        /// one the default file in the user's documents folder is used.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string siteFile = args.Length > 0 ? Path.GetFullPath(args[0]) : MainForm.DefaultSiteFile;
            // Link files named in the site settings (playback files) are relative to the program.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Application.Run(new MainForm(siteFile));
        }
    }
}
