/*
 * Runs one of two lists of connectivity checks on a background thread and shows each check's
 * progress in a list view row. A toolbar click picks the list, sets Running and starts Test; a
 * second click on the same button sets Cancellation, which Test polls between checks. Checks
 * report through OnStatusUpdate, and every list view change is moved to the UI thread with Invoke.
 * Stopped restores the buttons, and after a run that reached its end the report button builds a
 * text summary from the list view and opens it as a mailto link.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Web;

namespace LormeRo
{
    public partial class MainForm : Form
    {
        public struct TestData
        {
            public string Name;
            public BaseTest Test;
        }

        /// <summary>
        /// Read and written only on the UI thread, where it decides whether a play button starts a
        /// run or requests an abort.
        /// </summary>
        private bool Running;
        /// <summary>
        /// Selects the list that Test runs, the button that Stopped restores and the title of the
        /// report.
        /// </summary>
        private bool bFireContext = false;
        /// <summary>
        /// False from the start of a run until its loop ends, so an aborted run leaves the report
        /// button disabled.
        /// </summary>
        private bool OneCompleteRun = false;
        private DateTime LastRunTime;
        private Thread TestThread;
        /// <summary>
        /// Manual-reset, so it stays signalled until Stopped resets it.
        /// </summary>
        private readonly ManualResetEvent Cancellation;
        public static string MyIP;
        public readonly List<BaseTest> IntrusionTests;
        public readonly List<BaseTest> FireTests;

        public MainForm()
        {
            InitializeComponent();

            // Indices count from 0 in list order, the same order in which InitializeLV adds rows,
            // so each check's Index is its row; TestApi here, for example, is row 4.
            var index = 0;
            this.IntrusionTests = new List<BaseTest>
            {
                new TestProtector(index++),
                new TestDns(index++),
                new TestDDns(index++),
                new TestWeb(index++),
                new TestApi(index++),
                new TestNtp(index++),
                new TestVpn(index++),
                new TestEvents(index++),
                new TestManagement(index++),
            };
            foreach( var t in this.IntrusionTests )
            {
                t.OnStatusUpdate += this.Test_OnStatusUpdate;
            }

            // Reset so that the fire list's indices also start at 0; the check types shared by
            // both lists are separate instances with their own indices.
            index = 0;
            this.FireTests = new List<BaseTest>
            {
                new TestProtector(index++),
                new TestDns(index++),
                new TestDDns(index++),
                new TestWeb(index++),
                new TestApi(index++),
                new TestNtp(index++),
                new TestFireEvents(index++),
                new TestFireManagement(index++),
            };
            foreach( var t in this.FireTests )
            {
                t.OnStatusUpdate += this.Test_OnStatusUpdate;
            }

            this.Cancellation = new ManualResetEvent(false);
        }

        /// <summary>
        /// Raised on the worker thread; SetLVItem moves the update to the UI thread.
        /// </summary>
        private void Test_OnStatusUpdate(object sender, TestStatusEventArgs e)
        {
            this.SetLVItem(e.Index, e.Action, e.Status);
        }

        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Both lists are cleaned up whatever context was last run. A check still running
            // no longer reports to the closed form.
            foreach( var t in this.IntrusionTests )
            {
                t.OnStatusUpdate -= this.Test_OnStatusUpdate;
                t.Cleanup();
            }

            foreach( var t in this.FireTests )
            {
                t.OnStatusUpdate -= this.Test_OnStatusUpdate;
                t.Cleanup();
            }
        }

        private void About()
        {
            using( var d=new AboutBox() )
            {
                d.ShowDialog();
            }
        }

        private void toolStripMain_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            if(e.ClickedItem == this.toolBtnAbout)
            {
                this.About();
                return;
            }

            if(e.ClickedItem == this.toolBtnIntrusionPlay)
            {
                // While a run is active the same button acts as abort, and the request is only
                // seen after the current check returns.
                if(this.Running)
                {
                    this.Cancellation.Set();
                    return;
                }

                this.bFireContext = false;

                this.toolBtnIntrusionPlay.Text = "Abort INTRUSION Cloud connectivity running tests";
                // The other context is disabled so that only one list runs at a time.
                this.toolBtnFirePlay.Enabled = false;

                this.toolBtnMailReport.Enabled = false;

                // Set here, before the worker starts, so a second click before the worker runs
                // aborts instead of starting another run. A background thread lets the
                // process end when the window closes during a run.
                this.Running = true;
                this.TestThread = new Thread(this.Test) { IsBackground = true };
                this.TestThread.Start();

                return;
            }

            if(e.ClickedItem == this.toolBtnFirePlay)
            {
                if(this.Running)
                {
                    this.Cancellation.Set();
                    return;
                }

                // Same flow as the intrusion button, but with the fire list.
                this.bFireContext = true;

                this.toolBtnFirePlay.Text = "Abort FIRE Cloud connectivity running tests";
                this.toolBtnIntrusionPlay.Enabled = false;

                this.toolBtnMailReport.Enabled = false;

                this.Running = true;
                this.TestThread = new Thread(this.Test) { IsBackground = true };
                this.TestThread.Start();

                return;
            }

            if(e.ClickedItem == this.toolBtnMailReport)
            {
                this.SendMailReport();
                return;
            }
        }

        private void Stopped()
        {
            if(this.InvokeRequired)
            {
                // Once the window has closed there is nothing left to update.
                if(this.IsHandleCreated)
                {
                    this.Invoke(new StoppedDelegate(this.Stopped));
                }
                return;
            }

            // Clears any abort request so the next run does not stop after its first check.
            this.Cancellation.Reset();
            this.TestThread = null;
            if(this.bFireContext)
            {
                this.toolBtnFirePlay.Text = "Start FIRE connectivity tests";
                this.toolBtnIntrusionPlay.Enabled = true;
            }
            else
            {
                this.toolBtnIntrusionPlay.Text = "Start INTRUSION connectivity tests";
                this.toolBtnFirePlay.Enabled = true;
            }
            // Cleared last, after the buttons are back in their idle state.
            this.Running = false;

            // Enabled only when the last run got through its loop without an abort.
            this.toolBtnMailReport.Enabled = this.OneCompleteRun;
        }

        private delegate void StoppedDelegate();
        private delegate void InitializeLVCallback(List<BaseTest> tests);
        private delegate void SetLVItemCallback(int row, int image, string status);
        private void InitializeLV(List<BaseTest> tests)
        {
            if(this.InvokeRequired)
            {
                // Invoke blocks until the UI thread has rebuilt the list, so every row exists
                // before any check reports.
                this.Invoke(new InitializeLVCallback(this.InitializeLV), new object[]{tests});
                return;
            }

            this.lvSteps.Items.Clear();

            foreach( var t in tests )
            {
                // Each row starts with image 0, the stopped icon, and empty icon and result texts.
                var e=new ListViewItem(new [] { "", t.Name, "" }, BaseTest.ACTION_STOPPED);
                this.lvSteps.Items.Add(e);
            }

            this.lvSteps.Columns[1].AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
        }

        private void SetLVItem(int row, int image, string status="")
        {
            if(this.InvokeRequired)
            {
                // Invoke is synchronous, so the reporting check waits until its row is updated.
                this.Invoke(new SetLVItemCallback(this.SetLVItem), new object[]{row, image, status});
                return;
            }

            this.lvSteps.Items[row].ImageIndex = image;
            // Subitem 2 is the Results column; row must be below the number of rows InitializeLV
            // created.
            this.lvSteps.Items[row].SubItems[2].Text = status;
        }

        private void SendMailReport()
        {
            var sb = new StringBuilder();

            // The title follows the context of the last run.
            sb.AppendFormat("TALMENEX {0} Cloud Connectivity Test Report\r\n", this.bFireContext ? "FIRE" : "INTRUSION");
            sb.Append("--------------------------------------------------------------------------------\r\n\r\n");

            sb.AppendFormat("Run date: {0}\r\n", this.LastRunTime.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendFormat("Computer name: {0}\r\n", Environment.MachineName);
            sb.AppendFormat("Operating System: {0}\r\n\r\n", Environment.OSVersion);

            // Rows are read from the list view, so the report matches what is on screen.
            foreach( ListViewItem item in this.lvSteps.Items )
            {
                sb.AppendFormat("{0}: {1}\r\n\r\n", item.SubItems[1].Text, item.SubItems[2].Text);
            }

            // UrlEncode turns spaces into '+' and a literal '+' into %2B, so replacing '+' with a
            // space restores only the spaces. The using disposes the Process object returned for
            // the mail client, if any.
            try
            {
                //See: https://tools.ietf.org/html/draft-ietf-appsawg-mailto-00
                using( Process.Start(string.Format("mailto:account@alarmservice.example?subject=Connectivity test report&body={0}",
                                                   HttpUtility.UrlEncode(sb.ToString()).Replace('+', ' '))) )
                {
                }
            }
            catch( Exception exc )
            {
                // The exception text shown includes its type and stack trace.
                MessageBox.Show("Warning! An error occurred while trying to open default e-mail application. "+
                                "You can use the 'Send report by e-mail' option only if you have a MAPI-compliant email client software installed and configured on your PC.\r\n"+
                                "Error: "+exc,
                                "TALMENEX Connectivity Test", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
            }
        }

        private void Test()
        {
            this.LastRunTime = DateTime.Now;

            // Read on the worker thread; the UI thread set it before starting the thread.
            var tests = this.bFireContext ? this.FireTests : this.IntrusionTests;
            this.InitializeLV(tests);

            var okCount = 0;
            this.OneCompleteRun = false;
            foreach( var t in tests )
            {
                var res = t.Run();
                // A failed DNS check ends the loop early: the remaining rows stay stopped,
                // OneCompleteRun still becomes true and the warning message is shown.
                if( !res && t is TestDns )
                {
                    break;
                }

                // WaitOne(0) polls without blocking, so an abort takes effect only between checks.
                if( this.Cancellation.WaitOne(0) )
                {
                    // Controllo se si è richiesto l'annullamento
                    this.Stopped();
                    // Stopped runs first so the buttons are restored before the message box waits
                    // for the user.
                    MessageBox.Show("Connectivity test aborted.");
                    return;
                }

                if( res )
                {
                    ++okCount;
                }
            }
            this.OneCompleteRun = true;

            this.Stopped();

            // For the intrusion list of nine checks, all nine must pass; eight passes gives the
            // warning.
            if(okCount == tests.Count)
            {
                MessageBox.Show("Connectivity test completed with SUCCESS.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Connectivity test completed with ERRORS/WARNINGS.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }


        private void MainForm_Shown(object sender, EventArgs e)
        {
            //Display the about box
            this.About();
        }
    }
}
