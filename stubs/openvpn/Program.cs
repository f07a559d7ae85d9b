// Stand-in for the Windows OpenVPN client (openvpn.exe) that TestVpn writes out and runs.
// That client can't be had here, so this program hands on to Debian's openvpn: it runs
// `openvpn` with the same arguments in the same working directory and exits with its exit code.
using System.Diagnostics;
using System.Linq;

namespace OpenVpnStandIn
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("openvpn", string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
            }))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
