/*
 * Checks that the dynamic DNS service answers over HTTPS by downloading its /ip page and requiring
 * the body to parse as an IP address. A parsed address is stored in MainForm.MyIP for other code
 * to read, and Run returns true. An unparsable body or any exception reports ACTION_ERROR and
 * returns false.
 */
using System;
using System.Linq;
using System.Net;

namespace LormeRo
{
    public class TestDDns : BaseTest
    {
        public override string Name => "TALMENEX Dynamic DNS accessibility test";

        public TestDDns(int index) : base(index)
        {

        }

        public override bool Run()
        {
            try
            {
                UpdateStatus(ACTION_PLAYING, "Accessing <https://dns.service.example>");

                using (WebClient cli = new WebClient())
                {
                    string reply = cli.DownloadString("https://dns.service.example/ip");

                    if (IPAddress.TryParse(reply, out IPAddress ipAddress))
                    {
                        // ToString gives the normalized form of the parsed address, not the raw
                        // reply text.
                        MainForm.MyIP = ipAddress.ToString();

                        UpdateStatus(ACTION_OK, string.Format("OK: dns.service.example, your ip is {0}", MainForm.MyIP));

                        return true;
                    }
                    else
                    {
                        UpdateStatus(ACTION_ERROR, "Error response from dns.service.example: " + reply);
                    }
                }
            }
            catch (Exception ex)
            {
                UpdateStatus(ACTION_ERROR, string.Format("Error: dns.service.example -> [{0}] {1}", ex.GetType().Name, ex.Message));
            }

            return false;
        }
    }
}
