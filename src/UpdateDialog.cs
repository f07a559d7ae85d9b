using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace LormeRo
{
    /// <summary>
    /// Asks the update server for the newest version. When it is newer than this one, the new
    /// executable is downloaded to a temporary copy, started with --update (see Program) and this
    /// process ends. Otherwise, or on any error, the dialog closes and the program goes on.
    /// </summary>
    public partial class UpdateDialog : Form
    {
        public const string VERSION_URL = "https://api.service.example/connectivitytest/version";
        public const string DOWNLOAD_URL = "https://api.service.example/connectivitytest/LormeRo.exe";

        public UpdateDialog()
        {
            InitializeComponent();
        }

        private void UpdateDialog_Shown(object sender, EventArgs e)
        {
            new Thread(this.CheckForUpdate) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs on its own thread, so the dialog is drawn while the server is asked.
        /// </summary>
        private void CheckForUpdate()
        {
            try
            {
                using (var wc = new WebClient())
                {
                    var latest = Version.Parse(wc.DownloadString(VERSION_URL).Trim());

                    if (latest > Assembly.GetExecutingAssembly().GetName().Version)
                    {
                        var tempExe = Path.Combine(Path.GetTempPath(), "LormeRo.update.exe");
                        wc.DownloadFile(DOWNLOAD_URL, tempExe);

                        Process.Start(tempExe, $"--update \"{Program.ExePath}\"");
                        Environment.Exit(0);
                    }
                }
            }
            catch
            {}

            this.BeginInvoke(new MethodInvoker(this.Close));
        }
    }
}
