/*
 * Base for each connectivity check: a subclass supplies Name and Run, and reports progress through
 * UpdateStatus, which raises OnStatusUpdate tagged with the check's Index so a listener can update
 * the matching row. Cleanup is an optional hook, and the static helpers format bytes as hex and
 * read a fixed count from a stream.
 */
using System;
using System.IO;
using System.Text;
// ReSharper disable HeuristicUnreachableCode

namespace LormeRo
{
    public abstract class BaseTest
    {
        public event EventHandler<TestStatusEventArgs> OnStatusUpdate;

        /// <summary>
        /// These codes are used directly as image indices by the main form and match the order of
        /// its icon list, from 0 for stopped through 4 for warning.
        /// </summary>
        public const int ACTION_STOPPED = 0;
        public const int ACTION_PLAYING = 1;
        public const int ACTION_OK = 2;
        public const int ACTION_ERROR = 3;
        public const int ACTION_WARNING = 4;

        public const string HOST = "e.alarmservice.example";

        /// <summary>
        /// Static, so one value is shared by every check; only subclasses can set it.
        /// </summary>
        public static string HostIP { get; protected set; }


        protected int Index;

        public BaseTest(int index)
        {
            this.Index = index;
        }

        public abstract bool Run();
        public abstract string Name { get; }

        protected void UpdateStatus(int action, string status)
        {
            this.OnStatusUpdate?.Invoke(this, new TestStatusEventArgs
            {
                Action = action,
                Status = status,
                Index = this.Index,
            });
        }



        public virtual void Cleanup()
        {
        }


        public static string ToHexString(byte[] array, int offset=0, int size=-1, bool bIncludeHex=true, bool bIncludePrintable=false, bool bIncludeSpacing=true)
        {
            // A negative size means everything from offset to the end of the array.
            if(size < 0)
            {
                size = array.Length - offset;
            }

            // A zero size, or an offset at or past the end, gives an empty string.
            if(size <= 0)
            {
                return "";
            }

            var b=new StringBuilder();
            for(var i=offset; i<offset + size; ++i)
            {
                if(bIncludeHex)
                {
                    b.AppendFormat("{0:X2}", array[i]);
                    if(bIncludeSpacing) b.Append(' ');
                }

                if(bIncludePrintable)
                {
                    unchecked{
                        var c=array[i];
                        // Bytes 0x20 through 127 are shown as characters and all others as a dot.
                        if(c >= ' ' && c <= 127)
                        {
                            b.Append(Convert.ToChar(c));
                        }
                        else
                        {
                            b.Append(".");
                        }
                    }
                }

                if(bIncludeHex && bIncludePrintable && bIncludeSpacing)
                {
                    b.Append("  ");
                }
            }

            if(bIncludeHex && bIncludeSpacing)
            {
                // Drops the last character, which is the separator after the last byte; for bytes
                // 0x41 and 0x0A with the defaults this gives "41 0A".
                return b.ToString(0, b.Length - 1);
            }
            else
            {
                return b.ToString();
            }
        }

        /// <summary>
        /// Reads until count bytes have arrived or the stream ends, since a reply can come split
        /// across TCP segments. Returns the number of bytes read.
        /// </summary>
        public static int ReadAll(Stream stream, byte[] buffer, int count)
        {
            int len = 0, n;
            // Read returns 0 at the end of the stream, so the result can be less than count; for
            // count 10 arriving as 4 then 6 bytes, the loop ends at 10.
            while(len < count && (n = stream.Read(buffer, len, count - len)) > 0)
            {
                len += n;
            }
            return len;
        }

    }
}
