using System;
using System.IO;
using SAM1.Communication;
using Xunit;

// The programmer tool is a script written just before it runs; no other test may start a process
// meanwhile.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SAM1.Tests
{
    /// <summary>
    /// UpdateHex runs the programmer tool from the path where the program looks for it; here a
    /// shell script in its place exits with the code given.
    /// </summary>
    public class NewVersionDownloaderTests
    {
        [Fact]
        public void UpdateHex_IsTrueOnlyWhenTheToolSucceeds()
        {
            string tool = Path.GetDirectoryName(typeof(NewVersionDownloader).Assembly.Location) + "\\STM_Update\\bin\\STM32_Programmer_CLI.exe";
            try
            {
                File.WriteAllText(tool, "#!/bin/sh\nexit 1\n");
                File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                Assert.False(NewVersionDownloader.UpdateHex("COM5", "sam1.hex"));

                File.WriteAllText(tool, "#!/bin/sh\nexit 0\n");
                Assert.True(NewVersionDownloader.UpdateHex("COM5", "sam1.hex"));
            }
            finally
            {
                File.Delete(tool);
            }
        }
    }
}
