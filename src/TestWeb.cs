/*
 * Checks the web site by downloading its front page over HTTPS with WebClient and reporting the
 * outcome through UpdateStatus. Any exception, including the WebException that DownloadString
 * throws for an HTTP error status, makes the check report an error and return false.
 */
using System;
using System.Net;

namespace LormeRo
{
    /// <summary>
    /// Checks that the cloud's web site answers over HTTPS. The page content is not read.
    /// </summary>
    public class TestWeb : BaseTest
    {
        public override string Name => "TALMENEX Cloud Web accessibility test";

        public TestWeb(int index) : base(index)
        {}

        public override bool Run()
        {
            try
            {
                this.UpdateStatus(ACTION_PLAYING, "Accessing <https://www.alarmservice.example>");

                using(var wc=new WebClient())
                {
                    wc.DownloadString("https://www.alarmservice.example/");
                }

                this.UpdateStatus(ACTION_OK, "OK: www.alarmservice.example");
                return true;
            } catch(Exception exc)
            {
                // The exception's type name goes in brackets before its message, so two errors
                // with similar messages can still be told apart.
                this.UpdateStatus(ACTION_ERROR, $"Error: www.alarmservice.example -> [{exc.GetType().Name}] {exc.Message}");
            }

            return false;
        }
    }
}
