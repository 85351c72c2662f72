using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SAM1.Tests
{
    /// <summary>
    /// Runs stubs/SAM1Device/sam1_device.py on the data given, or, with no data, a pseudo-terminal
    /// where nothing answers. PortPath is the far end to connect to.
    /// </summary>
    sealed class DeviceStandIn : IDisposable
    {
        private readonly Process process;
        private readonly string dataFile;

        public string PortPath { get; }

        private DeviceStandIn(string dataFile, params string[] arguments)
        {
            this.dataFile = dataFile;
            var startInfo = new ProcessStartInfo("python3") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            process = Process.Start(startInfo);
            PortPath = process.StandardOutput.ReadLine();
        }

        public static DeviceStandIn Start(JObject data)
        {
            string dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, data.ToString());
            return new DeviceStandIn(dataFile, Path.Combine(AppContext.BaseDirectory, "sam1_device.py"), dataFile);
        }

        public static DeviceStandIn Silent()
        {
            return new DeviceStandIn(null, "-c", "import os, pty, sys, tty\nm, s = pty.openpty()\ntty.setraw(s)\nprint(os.ttyname(s), flush=True)\nsys.stdin.read()");
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(2000))
            {
                process.Kill();
            }
            process.Dispose();
            if (dataFile != null)
            {
                File.Delete(dataFile);
            }
        }
    }
}
