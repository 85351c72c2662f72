// Stand-in for the PInvokeSerialPort package (not served here): only the members that SAM1 calls,
// handing the real work to System.IO.Ports.
using System;

namespace PInvokeSerialPort
{
    public enum Parity
    {
        None
    }

    public enum StopBits
    {
        One
    }

    public class SerialPort : IDisposable
    {
        private const string Win32DevicePrefix = "\\\\.\\";
        private readonly System.IO.Ports.SerialPort port;

        /// <summary>
        /// Raised once for each byte received, on a background thread.
        /// </summary>
        public event Action<byte> DataReceived;

        public int BaudRate { get; set; } = 9600;
        public Parity Parity { get; set; } = Parity.None;
        public int DataBits { get; set; } = 8;
        public StopBits StopBits { get; set; } = StopBits.One;

        /// <summary>
        /// The Win32 device prefix is dropped, so "\\.\COM5" opens COM5 and "\\.\/dev/pts/3" opens
        /// /dev/pts/3.
        /// </summary>
        public SerialPort(string portName)
        {
            if (portName.StartsWith(Win32DevicePrefix))
            {
                portName = portName.Substring(Win32DevicePrefix.Length);
            }
            port = new System.IO.Ports.SerialPort(portName);
            port.DataReceived += Port_DataReceived;
        }

        public bool Online
        {
            get { return port.IsOpen; }
        }

        /// <summary>
        /// Applies the line settings and opens the port; false when it cannot be opened.
        /// </summary>
        public bool Open()
        {
            try
            {
                port.BaudRate = BaudRate;
                port.Parity = Enum.Parse<System.IO.Ports.Parity>(Parity.ToString());
                port.DataBits = DataBits;
                port.StopBits = Enum.Parse<System.IO.Ports.StopBits>(StopBits.ToString());
                port.Open();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Flush()
        {
            port.BaseStream.Flush();
        }

        public void Write(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }

        public void Close()
        {
            port.Close();
        }

        public void Dispose()
        {
            port.Dispose();
        }

        private void Port_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            int count;
            byte[] buffer;
            try
            {
                buffer = new byte[port.BytesToRead];
                count = port.Read(buffer, 0, buffer.Length);
            }
            catch (InvalidOperationException)
            {
                // The port was closed since the event was raised.
                return;
            }
            for (int i = 0; i < count; i++)
            {
                DataReceived?.Invoke(buffer[i]);
            }
        }
    }
}
