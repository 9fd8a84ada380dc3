using System;
using System.Configuration;
using System.Globalization;
using System.Windows.Forms;

namespace Qualator
{
    internal static class Program
    {
        // The patcher ships inside the game folder and patches the folder it
        // sits in; the server and the thread count come from App.config.
        [STAThread]
        static void Main(string[] args)
        {
            string baseUrl = ConfigurationManager.AppSettings["PatchServerUrl"];
            int threads = int.Parse(ConfigurationManager.AppSettings["DownloadThreads"],
                                    NumberStyles.Integer, CultureInfo.InvariantCulture);
            bool checkOnly = Array.IndexOf(args, "--check") >= 0;

            Patcher patcher = new Patcher(AppDomain.CurrentDomain.BaseDirectory, baseUrl, threads);
            Application.EnableVisualStyles();
            Application.Run(new MainForm(patcher, checkOnly));
        }
    }
}
