/*
 * Runs the whole program through ProgramHarness and checks it the way a user sees it: the dialog
 * shown at start, the tool strip buttons, the list view rows and the closing message box. Each
 * test first takes the start's About box with NextDialog, because dialogs are queued in the order
 * the harness closes them. The tests reach private MainForm fields by name, so renaming
 * toolBtnFirePlay, Running, TestThread, lvSteps or toolBtnMailReport breaks them.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LormeRo.Tests
{
    /// <summary>The program's jobs as a user runs them, against the stand-ins.</summary>
    public class ProgramTests
    {
        [Fact]
        public void StartShowsTheAboutBoxThenTheMainWindowWithTheReportDisabled()
        {
            using (var program = new ProgramHarness())
            {
                // The About box's text is the joined texts of its controls, so both the product
                // name and the version label appear in it.
                var about = program.NextDialog();
                Assert.Contains("TALMENEX Connectivity Test", about);
                Assert.Contains("Version " + typeof(MainForm).Assembly.GetName().Version, about);
                // Fields are read on the UI thread through OnUi. After
                // RunEndsWithSuccessAndEveryRowOk and AbortStopsTheRunAfterTheCurrentCheck, this
                // shows that the report button is enabled only by a completed run.
                Assert.False(program.OnUi(() => program.Field<ToolStripItem>("toolBtnMailReport").Enabled));
            }
        }

        [Fact]
        public void AboutButtonShowsTheAboutBox()
        {
            using (var program = new ProgramHarness())
            {
                program.NextDialog();
                // Click calls the tool strip's protected OnItemClicked, so the program's
                // ItemClicked handler runs as it would for a real click.
                program.Click("toolBtnAbout");
                Assert.Contains("Version " + typeof(MainForm).Assembly.GetName().Version, program.NextDialog());
            }
        }

        [Theory]
        [InlineData("toolBtnIntrusionPlay", 9)]
        [InlineData("toolBtnFirePlay", 8)]
        public void RunEndsWithSuccessAndEveryRowOk(string button, int rows)
        {
            using (var program = new ProgramHarness())
            {
                program.NextDialog();
                program.Click(button);

                Assert.Equal("Connectivity test completed with SUCCESS.", program.NextDialog());
                var results = program.Rows();
                Assert.Equal(rows, results.Count);
                // A row's icon index is its action code, so every row at ACTION_OK means no check
                // failed or warned.
                Assert.All(results, r => Assert.Equal(BaseTest.ACTION_OK, r.Icon));
                Assert.True(program.OnUi(() => program.Field<ToolStripItem>("toolBtnMailReport").Enabled));
            }
        }

        [Fact]
        public void AbortStopsTheRunAfterTheCurrentCheck()
        {
            using (var program = new ProgramHarness())
            {
                program.NextDialog();
                program.Click("toolBtnFirePlay");
                // While a run is going, the same button carries the abort label, so the second
                // click below aborts the run.
                Assert.Equal("Abort FIRE Cloud connectivity running tests", program.OnUi(() => program.Field<ToolStripItem>("toolBtnFirePlay").Text));
                // Waiting for the Running flag makes sure the second click meets a running run and
                // does not start a new one.
                while (!program.Field<bool>("Running"))
                {
                    Thread.Sleep(10);
                }
                program.Click("toolBtnFirePlay");

                Assert.Equal("Connectivity test aborted.", program.NextDialog());
                // At least one row keeps the stopped icon, and the report stays disabled because
                // the run did not complete.
                Assert.Contains(program.Rows(), r => r.Icon == BaseTest.ACTION_STOPPED);
                Assert.Equal("Start FIRE connectivity tests", program.OnUi(() => program.Field<ToolStripItem>("toolBtnFirePlay").Text));
                Assert.False(program.OnUi(() => program.Field<ToolStripItem>("toolBtnMailReport").Enabled));
            }
        }

        [Fact]
        public void ReportOfACompletedRunReachesTheMailApplication()
        {
            var mail = Environment.GetEnvironmentVariable("LORMERO_MAIL") ?? "/tmp/lormero-mail.txt";
            // The file is deleted first, so the wait below can only end on the message from this
            // run.
            File.Delete(mail);
            using (var program = new ProgramHarness())
            {
                program.NextDialog();
                program.Click("toolBtnFirePlay");
                // Waits for the run's closing message before asking for the report.
                program.NextDialog();
                program.Click("toolBtnMailReport");

                // Polls 100 times at 100 ms, about 10 s in all. If the file never appears,
                // ReadAllText below throws and the test fails.
                for (var i = 0; i < 100 && !File.Exists(mail); i++)
                {
                    Thread.Sleep(100);
                }
                var message = File.ReadAllText(mail);
                Assert.StartsWith("To: account@alarmservice.example\nSubject: Connectivity test report\n", message);
                Assert.Contains("TALMENEX FIRE Cloud Connectivity Test Report", message);
                // Each list view row must appear in the message as its description, a colon and a
                // space, then its result.
                Assert.All(program.Rows(), r => Assert.Contains(r.Test + ": " + r.Result, message));
            }
        }

        [Fact]
        public void CloseCleansUpTheVpnFolder()
        {
            var vpnFolder = Path.Combine(Path.GetTempPath(), "LormeRo");
            using (var program = new ProgramHarness())
            {
                program.NextDialog();
                Assert.True(Directory.Exists(vpnFolder));
            }
            // The folder exists once the program has started and is gone after Dispose closes the
            // main window, so closing the window removes it.
            Assert.False(Directory.Exists(vpnFolder));
        }

        [Fact]
        public void CloseDuringARunNeitherWaitsForItNorLetsItReachTheClosedForm()
        {
            using (var program = new ProgramHarness())
            {
                program.NextDialog();
                // Clicking and reading TestThread in one UI call returns the thread that this
                // click started.
                var run = program.OnUi(() =>
                {
                    program.Click("toolBtnFirePlay");
                    return program.Field<Thread>("TestThread");
                });
                // Program.Main returns when the window closes, and the process ends unless a
                // foreground thread still runs.
                Assert.True(run.IsBackground);
                // Waiting for the first row means the checks have begun before the window is
                // closed.
                while (program.Rows().Count == 0)
                {
                    Thread.Sleep(10);
                }
                // Form.Close must run on the UI thread; the lambda returns true only because OnUi
                // needs a value.
                program.OnUi(() => { program.Form.Close(); return true; });

                // The checks go on after the close and end the run. A call on the closed form
                // would throw on the run's thread before that (which ends the program's process).
                Assert.StartsWith("Connectivity test completed", program.NextDialog(20));
            }
        }
    }
}
