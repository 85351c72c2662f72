using System;
using System.Diagnostics;

namespace Diagnostics
{
    /// <summary>
    /// Only WriteLine is overridden, so Write calls reach the console without a time stamp.
    /// </summary>
    public class DateTimeConsoleTraceListener : ConsoleTraceListener
    {
        private string Text(string message)
        {
            // Prefixes local wall-clock time with milliseconds, e.g. "14:05:09.123 Started".
            return System.DateTime.Now.ToString("HH:mm:ss.fff ")
                    + message;
        }

        public override void WriteLine(string message)
        {
            base.WriteLine(Text(message));
        }
    }

    public class DateTimeTextWriterTraceListener : TextWriterTraceListener
    {
        public DateTimeTextWriterTraceListener(string fileName)
            : base(fileName)
        {
        }

        public override void WriteLine(string message)
        {
            try
            {
                // Writer opens the file on first use, creating it if it does not exist yet, and is
                // null when it cannot be opened. Any write failure is swallowed so a trace call
                // never throws into its caller.
                if(Writer != null)
                {
                    base.WriteLine(System.DateTime.Now.ToString("HH:mm:ss.fff ") + message);
                }
            }
            catch(Exception)
            {

            }
        }
    }
}
