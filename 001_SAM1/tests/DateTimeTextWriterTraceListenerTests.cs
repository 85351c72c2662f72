using System.IO;
using Diagnostics;
using Xunit;

namespace SAM1.Tests
{
    public class DateTimeTextWriterTraceListenerTests
    {
        [Fact]
        public void WriteLine_CreatesTheLogFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                using (var listener = new DateTimeTextWriterTraceListener(path))
                {
                    listener.WriteLine("Started");
                }

                Assert.EndsWith(" Started", File.ReadAllText(path).TrimEnd());
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
