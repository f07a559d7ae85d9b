/*
 * Checks the cloud API by sending one GET whose query holds a JSON request with this machine's
 * name and first IPv4 address, and passes only if the reply contains "Data":"OK". Any exception is
 * caught and reported as an error, and every failure returns false.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace LormeRo
{
    public class TestApi : BaseTest
    {
        public override string Name => "TALMENEX Cloud API accessibility test";

        public TestApi(int index) : base(index)
        {}

        public override bool Run()
        {
            try
            {
                this.UpdateStatus(ACTION_PLAYING, "Accessing <https://api.alarmservice.example>");

                using(var wc=new WebClient())
                {
                    // Lookup for an IPv4 InterNetwork address
                    var hostName = Dns.GetHostName();
                    var myIp = "";
                    // The first IPv4 address is used; if there is none, an empty string is sent.
                    foreach( var addr in Dns.GetHostAddresses(hostName) )
                    {
                        if( addr.AddressFamily != AddressFamily.InterNetwork )
                        {
                            continue;
                        }

                        myIp = addr.ToString();
                        break;
                    }

                    // Doubled braces produce literal braces in the interpolated string.
                    var res = wc.DownloadString($"https://api.alarmservice.example/?req={{\"Method\":\"test\",\"ClientName\":\"LormeRo\",\"Node\":\"LormeRo\",\"Name\":\"{hostName}\",\"ClientIP\":\"{myIp}\"}}");
                    // A plain substring test: any other reply, including one with different
                    // spacing, counts as an error.
                    if(false == res.Contains("\"Data\":\"OK\""))
                    {
                        this.UpdateStatus(ACTION_ERROR, $"Error response from api.alarmservice.example: {res}");
                    }
                    else
                    {
                        this.UpdateStatus(ACTION_OK, "OK: api.alarmservice.example");
                        return true;
                    }
                }
            } catch(Exception exc)
            {
                this.UpdateStatus(ACTION_ERROR, $"Error: api.alarmservice.example -> [{exc.GetType().Name}] {exc.Message}");
            }

            return false;
        }
    }
}
