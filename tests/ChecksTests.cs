/*
 * Drives each connectivity check directly, without the window, and asserts on the last status that
 * it reports. Run captures statuses through OnStatusUpdate, and StartStandIns reruns
 * stubs/start.sh with environment overrides to change the server setup. Both tests that change
 * shared state, blacklist.txt or the server setup, put it back in a finally block, because the
 * other tests rely on the usual setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LormeRo.Tests
{
    /// <summary>Each check, as MainForm creates and runs it, against the stand-ins.</summary>
    public class ChecksTests
    {
        /// <summary>
        /// Keeps only the last status event, which is the one the asserts read as the check's
        /// verdict; last stays null if the check raises no event.
        /// </summary>
        private static TestStatusEventArgs Run(BaseTest test, out bool passed)
        {
            TestStatusEventArgs last = null;
            test.OnStatusUpdate += (s, e) => last = e;
            passed = test.Run();
            return last;
        }

        private static void StartStandIns(params (string Name, string Value)[] settings)
        {
            // Runs the script through bash, and each setting becomes one of the script's
            // environment variables. ClosedGatewayPortsAndVpnAreReported calls it with none to
            // undo its changes.
            var start = new ProcessStartInfo("bash", Path.Combine(ProgramHarness.RepoRoot, "stubs", "start.sh")) { UseShellExecute = false };
            foreach (var setting in settings)
            {
                start.EnvironmentVariables[setting.Name] = setting.Value;
            }
            using (var script = Process.Start(start))
            {
                script.WaitForExit();
                // A nonzero exit fails the test here, before any check runs against a setup that
                // may be only half started.
                Assert.Equal(0, script.ExitCode);
            }
        }

        [Theory]
        [InlineData(typeof(TestProtector), "is not blacklisted")]
        [InlineData(typeof(TestDns), "OK: e.alarmservice.example -> ")]
        [InlineData(typeof(TestDDns), "OK: dns.service.example, your ip is ")]
        [InlineData(typeof(TestWeb), "OK: www.alarmservice.example")]
        [InlineData(typeof(TestApi), "OK: api.alarmservice.example")]
        [InlineData(typeof(TestNtp), "OK: pool.ntp.org")]
        [InlineData(typeof(TestVpn), "OK: vpn.gateway.example")]
        [InlineData(typeof(TestEvents), "OK: event channel <e.gateway.example> [BOTH Port 110 and Port 505 working]")]
        [InlineData(typeof(TestManagement), "OK: command channel <m.gateway.example> [BOTH Port 143 and Port 506 working]")]
        [InlineData(typeof(TestFireEvents), "OK: event channel <efire.service.example> [BOTH Port 110 and Port 505 working]")]
        [InlineData(typeof(TestFireManagement), "OK: command channel <mfire.service.example> [BOTH Port 143 and Port 506 working]")]
        public void CheckPassesAgainstTheCloud(Type check, string okStatus)
        {
            // Both suites run the blacklist check first: it records the address that TestDns expects.
            new TestProtector(0).Run();
            // Every listed check type has a constructor that takes its index, and this passes 1. A
            // type without one makes CreateInstance throw MissingMethodException.
            var test = (BaseTest)Activator.CreateInstance(check, 1);

            var status = Run(test, out var passed);
            // Cleanup is called before the asserts, so it still runs when one of them fails.
            test.Cleanup();

            // The check's own status text is the failure message, so a failed run shows what the
            // check reported.
            Assert.True(passed, status.Status);
            Assert.Equal(BaseTest.ACTION_OK, status.Action);
            Assert.Contains(okStatus, status.Status);
        }

        [Fact]
        public void ListedAddressIsReportedBlacklisted()
        {
            // Runs TestDDns first so that MainForm.MyIP holds the address that the line appended
            // below lists.
            new TestDDns(2).Run();
            var blacklist = Path.Combine(ProgramHarness.RepoRoot, "stubs", "cloud", "blacklist.txt");
            // Keeps the shipped text so the finally block can write it back even when an assert
            // fails. The server reads the file at each request, so the appended line counts at
            // once.
            var shipped = File.ReadAllText(blacklist);
            try
            {
                // The info field holds a comma of its own. The expected status shows the date,
                // then the source and the info joined by a colon, and the comma inside the info is
                // kept.
                File.AppendAllText(blacklist, MainForm.MyIP + ",2026-12-01,SPAMLIST,listed for spam, twice\n");

                var status = Run(new TestProtector(0), out var passed);

                Assert.False(passed);
                Assert.Equal($"Your IP ({MainForm.MyIP}) is BLACKLISTED. date=2026-12-01 info=SPAMLIST:listed for spam, twice; ", status.Status);
                Assert.Equal(BaseTest.ACTION_ERROR, status.Action);
            }
            finally
            {
                File.WriteAllText(blacklist, shipped);
            }
        }

        [Fact]
        public void ClosedGatewayPortsAndVpnAreReported()
        {
            try
            {
                // The asserts below expect these overrides to leave the events family answering on
                // port 110 but not on 505, and the fire command gateway with no port at all.
                StartStandIns(("EVENTS_A", "110"), ("COMMANDS_B", ""));
                // Kills the process whose id the script wrote to openvpn.pid, so the VPN check
                // below gets no reply it recognizes.
                var vpnGateway = int.Parse(File.ReadAllText("/tmp/lormero-stubs/openvpn.pid"));
                Process.GetProcessById(vpnGateway).Kill();

                // With one port answering and one not, the check still passes: Run returns true,
                // but the action is ACTION_WARNING rather than ACTION_OK.
                var events = Run(new TestEvents(7), out var eventsPassed);
                Assert.True(eventsPassed, events.Status);
                Assert.Equal(BaseTest.ACTION_WARNING, events.Action);
                Assert.StartsWith("WARNING: event channel <e.gateway.example> working on port 110 but error on port 505 [", events.Status);

                // With no port answering, the check fails, and its status starts with port 143's
                // error.
                var commands = Run(new TestFireManagement(7), out var commandsPassed);
                Assert.False(commandsPassed);
                Assert.Equal(BaseTest.ACTION_ERROR, commands.Action);
                Assert.StartsWith("Error: command channel <mfire.service.example> -> Port 143 [error ", commands.Status);

                var vpn = new TestVpn(6);
                var tunnel = Run(vpn, out var vpnPassed);
                vpn.Cleanup();
                Assert.False(vpnPassed);
                Assert.Equal("Error: unrecognized VPN response", tunnel.Status);
            }
            finally
            {
                // Runs the script again without the overrides, so the tests that follow find the
                // usual setup.
                StartStandIns();
            }
        }
    }
}
