/*
 * Resolves HOST through the system resolver and passes only when the first returned address, as
 * text, equals BaseTest.HostIP. TestProtector.Run is the shown code that assigns HostIP, from the
 * fourth field of its check reply, so this test can match only after that value is stored.
 * Resolver exceptions and mismatches both report ACTION_ERROR and return false.
 */
using System;
using System.Net;

namespace LormeRo
{
    public class TestDns : BaseTest
    {
        public override string Name => "DNS resolution test";

        public TestDns(int index) : base(index)
        {

        }

        public override bool Run()
        {
            try
            {
                UpdateStatus(ACTION_PLAYING, string.Format("Resolving <{0}>", HOST));

                IPHostEntry h = Dns.GetHostEntry(HOST);

                if (h == null)
                {
                    UpdateStatus(ACTION_ERROR, "Cannot resolve dns name: host not found");
                }
                else if (h.AddressList.Length < 1)
                {
                    UpdateStatus(ACTION_ERROR, "Cannot resolve dns name: IP not found");
                }
                else
                {
                    // Only the first address is compared, so a matching address at a later index
                    // still fails.
                    string ip = h.AddressList[0].ToString();

                    if (ip != HostIP)
                    {
                        UpdateStatus(ACTION_ERROR, "Cannot resolve dns name: IP not found");
                    }
                    else
                    {
                        UpdateStatus(ACTION_OK, string.Format("OK: {0} -> {1}", HOST, ip));
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateStatus(ACTION_ERROR, string.Format("Error: {0} -> [{1}] {2}", HOST, ex.GetType().Name, ex.Message));
            }

            return false;
        }
    }
}
