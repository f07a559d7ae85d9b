/*
 * Asks the IP check service whether the caller's public IP is blacklisted, sending a random key
 * that the reply must echo and HOST as a parameter. The first reply line supplies the caller's IP
 * for display and a value stored in BaseTest.HostIP for later tests. Any further lines are
 * blacklist entries.
 */
using System;
using System.Net;

namespace LormeRo
{
    public class TestProtector : BaseTest
    {
        public override string Name => "TALMENEX Blacklist IP check";

        public TestProtector(int index) : base(index)
        {

        }

        public override bool Run()
        {
            try
            {
                UpdateStatus(ACTION_PLAYING, "Accessing IP check url");

                using (WebClient cli = new WebClient())
                {
                    // The echoed key ties the reply to this request, so a reply with another key
                    // is rejected as unreadable.
                    string sk = new Random().Next().ToString();

                    string reply = cli.DownloadString(string.Format("https://api.service.example/connectivitytest/ipcheck2?k={0}&h={1}", sk, HOST)).Trim();

                    string[] lines = reply.Split('\n');

                    // The expected form is OK:key:yourIP:hostIP, and field 3 is the value stored
                    // in HostIP.
                    string[] firstLine = lines[0].Split(':');

                    if (firstLine.Length != 4 || firstLine[0] != "OK" || firstLine[1] != sk)
                    {
                        throw new Exception("Cannot read check information");
                    }

                    // This is set before the blacklist lines are checked, so it is stored even
                    // when the IP turns out to be blacklisted.
                    BaseTest.HostIP = firstLine[3];

                    if (lines.Length == 1)
                    {
                        UpdateStatus(ACTION_OK, string.Format("Your IP ({0}) is not blacklisted", firstLine[2]));

                        return true;
                    }
                    else
                    {
                        string info = "";

                        for (int i = 1; i < lines.Length; i++)
                        {
                            // Splitting into at most three parts lets the last part keep any
                            // commas, so "d,a,b,c" gives d, a and "b,c". Trim removes a trailing
                            // \r.
                            string[] items = lines[i].Trim().Split(new char[] { ',' }, 3);

                            if (items.Length != 3)
                            {
                                throw new Exception("Cannot read check information");
                            }

                            info += string.Format("date={0} info={1}:{2}; ", items[0], items[1], items[2]);
                        }

                        // A blacklisted IP reports ACTION_ERROR and returns false.
                        UpdateStatus(ACTION_ERROR, string.Format("Your IP ({0}) is BLACKLISTED. {1}", firstLine[2], info));
                    }
                }
            }
            catch (Exception ex)
            {
                // Network or parse errors report ACTION_WARNING, but Run still returns false.
                UpdateStatus(ACTION_WARNING, string.Format("Error: blacklist check -> [{0}] {1}", ex.GetType().Name, ex.Message));
            }

            return false;
        }
    }
}
