/*
 * Tests whether the SmartLAN/G VPN gateway can be reached by running a bundled OpenVPN client with
 * test credentials and reading its log. The constructor writes embedded resources and a
 * credentials file into a fixed temp directory and records whether openvpn.exe landed there. Run
 * refuses to start without it, launches the client with a 20-second limit, and passes when the log
 * shows an authentication rejection naming the expected host. Cleanup deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace LormeRo
{
    public class TestVpn : BaseTest
    {
        public const string TEST_SERIAL = "TESTTESTTESTTEST";
        public const string TEST_HASH_STRING = "00000000000000000000000000000000";

        public override string Name => "SmartLAN/G TALMENEX Cloud accessibility test";

        /// <summary>
        /// Each key is a file name that is written into TempPath with the mapped resource bytes.
        /// The client arguments refer to several of these names, so renaming one breaks the launch.
        /// </summary>
        private readonly Dictionary<string, byte[]> OpenVPNFiles = new Dictionary<string, byte[]>()
        {
            { "openvpn.exe", Properties.Resources.o1 },
            { "libeay32.dll", Properties.Resources.o2 },
            { "liblzo2-2.dll", Properties.Resources.o3 },
            { "libpkcs11-helper-1.dll", Properties.Resources.o4 },
            { "ssleay32.dll", Properties.Resources.o5 },
            { "ca.crt", Properties.Resources.o6 },
            { "cert.crt", Properties.Resources.o7 },
            { "cert.key", Properties.Resources.o8 }
        };

        /// <summary>
        /// The path is fixed, so every TestVpn instance writes into and deletes the same directory.
        /// </summary>
        private readonly string TempPath = Path.Combine(Path.GetTempPath(), "LormeRo");

        private bool CanRunOpenVPNTest = false;

        public TestVpn(int index) : base(index)
        {
            // Field initializers have already run here, so OpenVPNFiles and TempPath are ready,
            // and extraction happens at construction, before Run.
            PrepareTempDirectory();
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                return true;
            }

            return false;
        }

        private void PrepareTempDirectory()
        {
            try
            {
                Directory.CreateDirectory(TempPath);
            }
            catch
            {

            }

            // If the directory could not be created, CanRunOpenVPNTest stays false and Run reports
            // a setup error.
            if (!Directory.Exists(TempPath))
            {
                return;
            }

            foreach (var kv in OpenVPNFiles)
            {
                try
                {
                    // Each write is attempted on its own, so one failing file does not stop the
                    // others. Only openvpn.exe is checked afterwards.
                    File.WriteAllBytes(Path.Combine(TempPath, kv.Key), kv.Value);
                }
                catch
                {

                }
            }

            try
            {
                // Two lines holding TEST_SERIAL, which --auth-user-pass reads as user name and
                // password.
                File.WriteAllText(Path.Combine(TempPath, "cred.txt"), string.Format("{0}\r\n{1}\r\n", TEST_SERIAL, TEST_SERIAL));
            }
            catch
            {

            }

            CanRunOpenVPNTest = File.Exists(Path.Combine(TempPath, "openvpn.exe"));
        }

        private void DisposeTempDirectory()
        {
            if (!Directory.Exists(TempPath))
            {
                return;
            }

            try
            {
                Directory.Delete(TempPath, true);
            }
            catch
            {

            }
        }

        public override bool Run()
        {
            if (!CanRunOpenVPNTest)
            {
                UpdateStatus(ACTION_ERROR, "Error: Cannot setup SmartLAN/G VPN test enviroment on this PC");
                return false;
            }

            try
            {
                UpdateStatus(ACTION_PLAYING, "Accessing <vpn.gateway.example>");

                // A log left by an earlier run must not be read as this run's.
                File.Delete(Path.Combine(TempPath, "openvpn.log"));

                // WorkingDirectory makes the relative names in Arguments, including the log,
                // resolve inside TempPath.
                using (Process p = Process.Start(new ProcessStartInfo()
                {
                    FileName = Path.Combine(TempPath, "openvpn.exe"),

                    Arguments = "--remote vpn.gateway.example 444 --proto tcp --dev tun --connect-retry 1 --connect-retry-max 1 --connect-timeout 5 --script-security 3 --log openvpn.log --verb 2 --client --tls-client --ca ca.crt --cert cert.crt --key cert.key --auth-user-pass cred.txt",

                    UseShellExecute = false,
                    WorkingDirectory = TempPath,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                }))
                {
                    // wait max 20s
                    if (!p.WaitForExit(20000))
                    {
                        // Killing the process before the throw keeps a hung client from running on
                        // after the test.
                        p.Kill();
                        throw new Exception("VPN subprocess is not responding on this PC");
                    }
                }

                // The log comes from --log. A client that wrote none fails the read below.
                string response = File.ReadAllText(Path.Combine(TempPath, "openvpn.log"));

                // Both markers must appear: AUTH_FAILED shows the server answered and rejected the
                // test credentials, and the host name is what the log is expected to contain.
                if (response.Contains("AUTH_FAILED") && response.Contains("secure.gateway.example"))
                {
                    UpdateStatus(ACTION_OK, "OK: vpn.gateway.example");

                    return true;
                }

                UpdateStatus(ACTION_ERROR, "Error: unrecognized VPN response");
            }
            catch (Exception ex)
            {
                UpdateStatus(ACTION_ERROR, string.Format("Error: vpn.gateway.example -> [{0}] {1}", ex.GetType().Name, ex.Message));
            }

            return false;
        }

        public override void Cleanup()
        {
            // Deletes recursively and ignores errors, so locked files are left behind without
            // failing the cleanup.
            DisposeTempDirectory();
        }
    }
}
