/*
 * Checks NTP reachability by sending one client request to the first address DNS returns for
 * pool.ntp.org on UDP port 123. It waits up to 5 seconds for any reply and never inspects the
 * reply's content.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace LormeRo
{
    public class TestNtp : BaseTest
    {
        public override string Name => "NTP Time Server accessibility test";

        public TestNtp(int index) : base(index)
        {

        }

        public override bool Run()
        {
            try
            {
                UpdateStatus(ACTION_PLAYING, "Accessing <pool.ntp.org>");

                IPEndPoint endpoint = new IPEndPoint(Dns.GetHostEntry("pool.ntp.org").AddressList[0], 123);
                byte[] msg = new byte[48];

                // 0x1B sets leap indicator 0, version 3 and mode 3 (client) in the first header
                // byte, and the other 47 bytes stay zero.
                msg[0] = 0x1B;

                using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    socket.Connect(endpoint);
                    socket.ReceiveTimeout = 5000;
                    socket.Send(msg);
                    // A missing reply makes this call throw after the timeout.
                    socket.Receive(msg);
                    socket.Close();
                }

                UpdateStatus(ACTION_OK, "OK: pool.ntp.org");

                return true;
            }
            catch (Exception ex)
            {
                UpdateStatus(ACTION_ERROR, string.Format("Error: pool.ntp.org -> [{0}] {1}", ex.GetType().Name, ex.Message));
            }

            return false;
        }

    }
}
