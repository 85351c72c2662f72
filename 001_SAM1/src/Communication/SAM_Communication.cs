/*
 * Drives one SAM 1 device over a serial port with ASCII command lines ending in CRLF; a successful
 * reply begins with OK\r\n. Every exchange goes through WriteData, which clears the shared receive
 * buffer and sends, and then DataRead, which waits until the bytes added by the port's per-byte
 * event stop arriving. One static background task either polls the configured extra sensor every 5
 * s or streams modem diagnostics, and it reports results through events. That task shares the
 * buffer with foreground commands, so configuration reads and saves stop it first and restart it
 * afterwards. The static Detector holds the connected instance that SAM_Finder sets and replaces;
 * configuration arrives as JSON in SAM_Configuration and goes back through whitelist resolvers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PInvokeSerialPort;


namespace SAM1.Communication
{
    public class SAM_Communication : IDisposable
    {
        #region STATIC
        /// <summary>
        /// The connected device. SAM_Finder assigns it only after TryConnectToPort succeeds, and
        /// DestroyDetector clears it.
        /// </summary>
        public static SAM_Communication Detector = null;
        /// <summary>
        /// Static, so at most one background job runs across all instances: either the sensor
        /// polling loop or the diagnostic stream. StopOnLineWork waits on whichever one is held
        /// here.
        /// </summary>
        static Task onLineTask = null;

        /// <summary>
        /// Commands are ASCII lines ending in CRLF. This array also serves as the lock object in
        /// DestroyDetector.
        /// </summary>
        private static readonly byte[] DETECT_REQUEST = Encoding.ASCII.GetBytes("HELP\r\n");
        private static readonly byte[] GETConfig_REQUEST = Encoding.ASCII.GetBytes("PrintJson\r\n");
        private static readonly byte[] RESET_REQUEST = Encoding.ASCII.GetBytes("RESET\r\n");
        private static readonly byte[] CheckGSM_REQUEST = Encoding.ASCII.GetBytes("CheckGSM\r\n");
        private static readonly byte[] GETHum_REQUEST = Encoding.ASCII.GetBytes("GetHum\r\n");
        private static readonly byte[] GETTemp_REQUEST = Encoding.ASCII.GetBytes("GetTemp\r\n");
        private static readonly byte[] GETDistans_REQUEST = Encoding.ASCII.GetBytes("GetDistance\r\n");

        /// <summary>
        /// Every successful reply starts with this prefix, and any payload, such as JSON or a
        /// reading, follows it.
        /// </summary>
        private static readonly string OK_RESPONSE = "OK\r\n";

        /// <summary>
        /// Results of WriteData, DataRead and WriteAndRead. Callers here treat anything other than
        /// OK as a failure.
        /// </summary>
        public enum CommunicationResult
        {
            OK = 0,
            Timeout = 1,
            Cancelation = 2,
            CRC = 3,
            Error = 4,
            Disconnect = 5,
            JSON_Damage = 6,
        }

        public static void DestroyDetector()
        {
            // Serializes teardown when it is called from both SAM_Finder's loop and
            // SaveConfiguration, so each detector is disposed only once.
            lock (DETECT_REQUEST)
            {
                if (Detector == null)
                    return;
                // Disposing stops the background task and releases the serial port.
                Detector.Dispose();
                Detector = null;
            }
        }
        /// <summary>
        /// Runs on the caller's thread and blocks while polling stops and the configuration is
        /// read.
        /// </summary>
        public bool ReadConfiguration()
        {
            // Polling must stop first because WriteData clears the shared receive buffer. An
            // interleaved sensor request would mix its bytes into the configuration reply or wipe
            // that reply.
            StopOnLineWork();
            bool ret = _ReadConfiguration();
            StartOnLineWork();
            return ret;
        }
        public bool ReadFavoriteConfiguration()
        {
            try
            {
                // Reads the JSON stored by SaveConfigurationAsFavorite. Any exception while
                // parsing or copying makes the method return false.
                SAM_Configuration tempConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<SAM_Configuration>(SAM1.Properties.Settings.Default.favouriteSettings);

                // Copies only the settings fields and leaves the connected device's SN,
                // softVersion and pcbVersion untouched.
                Configuration.chNumber = tempConfig.chNumber;
                Configuration.Username = tempConfig.Username;
                Configuration.APN = tempConfig.APN;
                Configuration.port = tempConfig.port;
                Configuration.Password = tempConfig.Password;
                Configuration.applications = tempConfig.applications;
                Configuration.comType = tempConfig.comType;
                Configuration.extraSensors = tempConfig.extraSensors;
                Configuration.periodTime = tempConfig.periodTime;
                Configuration.PIN = tempConfig.PIN;
                Configuration.sensorType = tempConfig.sensorType;
                Configuration.serwer = tempConfig.serwer;
                Configuration.startTime = tempConfig.startTime;
                return true;
            }
            catch (Exception)
            {
                System.Diagnostics.Trace.WriteLine("SAM_Communication.ReadFavouriteConfiguration: No OK responst!");
            }
            return false;
        }
        /// <summary>
        /// Replaced as a whole by each successful _ReadConfiguration. OnLineWork reads extraSensors
        /// from it on every pass.
        /// </summary>
        internal SAM_Configuration Configuration { get; set; }

        public string ComPortName { get; set; }

        internal bool TryConnectToPort(string comPortName)
        {
            timeOutCounter = 0;
            ComPortName = comPortName;
            try
            {
                // Releases any earlier port first so that the same COM name can be opened again.
                if (m_serialPort != null)
                {
                    m_serialPort.Close();
                    m_serialPort.Dispose();
                    m_serialPort = null;
                    GC.Collect();
                }
                // The \\.\ prefix is the Win32 device path form, which also reaches COM ports
                // numbered above 9.
                m_serialPort = new PInvokeSerialPort.SerialPort("\\\\.\\" + comPortName);
                m_serialPort.BaudRate = default_boundRate;
                m_serialPort.Parity = default_parit;
                m_serialPort.DataBits = default_dataBit;
                m_serialPort.StopBits = default_stopBits;
                // This handler appends each incoming byte to reciveData, which is the buffer
                // DataRead polls.
                m_serialPort.DataReceived += M_serialPort_DataReceived;
                // A port counts as connected only if it opens and answers PrintJson with a
                // configuration that parses, so Configuration is set whenever this method returns
                // true.
                if (m_serialPort.Open() && _ReadConfiguration())
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DeviceSerialPortInterface3.Connect(" + comPortName + ")" + ex.Message);
            }
            // Reached on any failure. The port is released so that a later attempt can open it.
            if (m_serialPort != null)
            {
                m_serialPort.Close();
                m_serialPort.Dispose();
                m_serialPort = null;
                GC.Collect();
            }
            return false;
        }

        #endregion STATIC

        #region Event
        public delegate void onDiagnosticUpdateDelegate(string[] newInfo);
        /// <summary>
        /// Receives each burst of diagnostic text, already split into lines.
        /// </summary>
        public event onDiagnosticUpdateDelegate onDiagnosticUpdate;

        /// <summary>
        /// Returns as soon as the stream has started. Lines then arrive through onDiagnosticUpdate
        /// on a thread-pool thread until StopOnLineWork ends the stream.
        /// </summary>
        public bool RunDiagnostic()
        {
            StopOnLineWork();
            // Stored in the shared onLineTask so that a later StopOnLineWork or StartOnLineWork
            // also cancels this stream and waits for it.
            onLineTask = Task.Run(() =>
                 {
                     _RunDiagnostic();
                 });
            return true;
        }

        void _RunDiagnostic()
        {
            // StopOnLineWork has just nulled the source, so a fresh one is needed for a later
            // StopOnLineWork to cancel.
            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // WriteData completes synchronously, so reading Result does not block.
            var written = WriteData(CheckGSM_REQUEST);

            if (written.Result == CommunicationResult.OK)
            {
                // Keeps streaming modem check lines until StopOnLineWork asks for cancellation or a
                // read fails with something other than a timeout. Timeouts only mean the device is
                // idle, so the loop waits again.
                while (true)
                {
                    // Checked only between reads, so stopping waits for the read in progress to
                    // finish.
                    if (_cancellationTokenSource.IsCancellationRequested)
                        return;
                    // No expected length is given. The read ends after about 1.1 s with no data,
                    // or about 200 ms after the last byte once data has arrived.
                    var result = DataRead(out byte[] response, _cancellationTokenSource.Token, 1000, -1);
                    if (result == CommunicationResult.OK)
                    {

                        // Example: the bytes a\r\nb\r\n become a\nb\n and then the two lines "a"
                        // and "b"; the empty entry after the trailing newline is dropped.
                        string info = Encoding.ASCII.GetString(response).Replace("\r", null);
                        onDiagnosticUpdate?.Invoke(info.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                    else if (result == CommunicationResult.Timeout)
                    {

                    }
                    else
                        break;

                }
                // Sent only after a read fails with something other than a timeout; a cancelled
                // stream returns above without sending it.
                onDiagnosticUpdate?.Invoke(new string[1] { "!!! CONNECTION LOST !!!" });
            }

        }



        /// <summary>
        /// Shared by the polling loop, the diagnostic stream and the foreground commands.
        /// StopOnLineWork and Dispose null it, so each command creates a new one before use when it
        /// is null.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Receive buffer filled one byte at a time by M_serialPort_DataReceived and guarded by
        /// locking on the list itself. WriteData clears it before each command, and DataRead
        /// empties it when it hands out a reply.
        /// </summary>
        protected List<byte> reciveData = new List<byte>();

        public SAM_Communication()
        {

        }

        /// <summary>
        /// Port settings applied on connect: 921600 baud, no parity, 8 data bits and one stop bit.
        /// </summary>
        internal const int default_boundRate = 921600;
        internal const Parity default_parit = Parity.None;
        internal const int default_dataBit = 8;
        internal const StopBits default_stopBits = StopBits.One;
        PInvokeSerialPort.SerialPort m_serialPort;

        protected int timeOutCounter;

        private bool _ReadConfiguration()
        {
            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }
            // The reply is OK\r\n followed by the JSON and is read until the device falls silent.
            CommunicationResult result = WriteAndRead(GETConfig_REQUEST, out byte[] response, _cancellationTokenSource.Token, 1000);

            if (result == CommunicationResult.OK)
            {
                string tempStr = Encoding.ASCII.GetString(response);
                if (tempStr.StartsWith(OK_RESPONSE))
                {
                    // Removes the prefix so that only the JSON reaches the deserializer.
                    tempStr = tempStr.Substring(OK_RESPONSE.Length);
                    try
                    {
                        Configuration = Newtonsoft.Json.JsonConvert.DeserializeObject<SAM_Configuration>(tempStr);
                        // A missing pcbVersion deserializes as 0, and any value below 1 is raised
                        // to 1.
                        if (Configuration.pcbVersion < 1)
                        {
                            Configuration.pcbVersion = 1;
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("SAM_Communication._ReadConfiguration: ex: " + ex.Message);
                    }
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("SAM_Communication._ReadConfiguration: No OK responst!");
                }
            }
            return false;
        }
        public bool SaveConfiguration()
        {
            // Polling stays stopped for the whole save so that no sensor request interleaves with
            // the write commands.
            StopOnLineWork();
            // In service mode the factory fields are written first. If that fails, nothing else is
            // written and polling resumes.
            if (App.isSerwiceMode)
            {
                if (!SaveFabricalConfgiration())
                {
                    StartOnLineWork();
                    return false;
                }
            }
            // The device must acknowledge the settings and then the reset. The detector is then
            // destroyed, so SAM_Finder's loop connects afresh and rereads the configuration when
            // it next finds the port.
            if (SaveUserConfiguration() && ResetDevice())
            {
                DestroyDetector();
                return true;
            }
            // On any failure, polling resumes on this instance, which is still connected.
            StartOnLineWork();
            return false;
        }
        public bool SaveConfigurationAsFavorite()
        {
            try
            {

                // Stores every property of the current detector's configuration, not only the user
                // fields, as one JSON string in the application settings.
                SAM1.Properties.Settings.Default.favouriteSettings = Newtonsoft.Json.JsonConvert.SerializeObject(Detector.Configuration);
                SAM1.Properties.Settings.Default.Save();
                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("SAM_Communication.SaveConfigurationAsFavorite: serialize exception: " + ex.Message);
            }
            return false;
        }
        public bool ResetDevice()
        {
            // Does not stop polling on its own. SaveConfiguration calls it only after
            // StopOnLineWork.
            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // Success requires a reply that starts with OK\r\n within the read window.
            if (WriteAndRead(RESET_REQUEST, out byte[] response, _cancellationTokenSource.Token, 1000) == CommunicationResult.OK)
            {
                if (Encoding.ASCII.GetString(response).StartsWith(OK_RESPONSE))
                {
                    return true;
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("SAM_Communication._ReadConfiguration: No OK responst!");
                }
            }
            return false;
        }
        private string SerializeUserConfiguration()
        {
            try
            {
                Newtonsoft.Json.JsonSerializerSettings serializeSettings = new Newtonsoft.Json.JsonSerializerSettings();
                // Limits the output to the twelve user settings.
                serializeSettings.ContractResolver = new UserSerializedResolver();

                // Compact output keeps the JSON on one line, because it is embedded in a single
                // command line terminated by CRLF.
                serializeSettings.Formatting = Newtonsoft.Json.Formatting.None;
                // Null strings are left out entirely instead of being sent as null.
                serializeSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
                return Newtonsoft.Json.JsonConvert.SerializeObject(Detector.Configuration, serializeSettings);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("SAM_Communication.SaveConfiguration: serialize exception: " + ex.Message);
                return null;
            }
        }
        private bool SaveUserConfiguration()
        {

            // Works on the static Detector rather than on this instance.
            if (Detector == null)
                return false;

            if (Detector.Configuration == null)
                return false;

            string str = SerializeUserConfiguration();

            // Null here means serialization threw.
            if (string.IsNullOrEmpty(str))
                return false;
            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }
            // Sends GSMConfig=<json> and needs a reply that starts with OK\r\n.
            if (WriteAndRead(SENDConfig_REQUEST(str), out byte[] response, _cancellationTokenSource.Token, 1000) == CommunicationResult.OK)
            {
                if (Encoding.ASCII.GetString(response).StartsWith(OK_RESPONSE))
                {
                    return true;
                }
            }
            return false;
        }
        private bool SaveFabricalConfgiration()
        {

            if (Detector == null)
                return false;

            if (Detector.Configuration == null)
                return false;
            string str = null;




            try
            {
                Newtonsoft.Json.JsonSerializerSettings serializeSettings = new Newtonsoft.Json.JsonSerializerSettings();
                // Limits the output to SN, pcbVersion and chNumber. Nulls are kept here, so a
                // missing SN is sent as null.
                serializeSettings.ContractResolver = new FabricalSerializedResolver();

                serializeSettings.Formatting = Newtonsoft.Json.Formatting.None;
                str = Newtonsoft.Json.JsonConvert.SerializeObject(Detector.Configuration, serializeSettings);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("SAM_Communication.SaveConfiguration: serialize exception: " + ex.Message);
                return false;
            }

            if (_cancellationTokenSource == null)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }
            // Sends FactoryConfig=<json>; only a reply starting with OK\r\n counts as success.
            if (WriteAndRead(SENDFactoryConfig_REQUEST(str), out byte[] response, _cancellationTokenSource.Token, 1000) == CommunicationResult.OK)
            {
                if (Encoding.ASCII.GetString(response).StartsWith(OK_RESPONSE))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// For the JSON {"APN":"x"} the command is GSMConfig={"APN":"x"} followed by CRLF. It is
        /// encoded as ASCII, so any non-ASCII character in a setting is sent as a question mark.
        /// </summary>
        private static byte[] SENDConfig_REQUEST(string json)
        {
            return Encoding.ASCII.GetBytes("GSMConfig=" + json + "\r\n");
        }

        private static byte[] SENDFactoryConfig_REQUEST(string json)
        {
            return Encoding.ASCII.GetBytes("FactoryConfig=" + json + "\r\n");
        }


        /// <summary>
        /// A nessesaryLength of -1 means no expected size, so the read ends only on silence. Any
        /// exception becomes Error with a null response.
        /// </summary>
        protected CommunicationResult WriteAndRead(byte[] dataToSend, out byte[] response, CancellationToken cancellationToken, int timeOut = 500, int nessesaryLength = -1)
        {
            try
            {
                var written = WriteData(dataToSend);
                if (written.Result != CommunicationResult.OK)
                {
                    response = null;
                    return written.Result;
                }

                return DataRead(out response, cancellationToken, timeOut, nessesaryLength);


            }
            catch (Exception ex)
            {
                Trace.WriteLine("IDeviceInterface.WriteAndRead: exception:" + ex.Message);
            }
            response = null;
            return CommunicationResult.Error;
        }
        /// <summary>
        /// Called for each received byte. The lock keeps it from interleaving with the clear and
        /// copy done in WriteData and DataRead.
        /// </summary>
        private void M_serialPort_DataReceived(byte obj)
        {
            lock (reciveData)
            {
                reciveData.Add(obj);
            }
        }
        /// <summary>
        /// Returns Disconnect when there is no port or it cannot be reopened, and Error when
        /// sending throws.
        /// </summary>
        protected Task<CommunicationResult> WriteData(byte[] dataToSend)
        {
            try
            {
                try
                {
                    if (m_serialPort == null)
                    {
                        return Task.FromResult(CommunicationResult.Disconnect);
                    }
                    // A port that has gone offline is reopened once before the method gives up
                    // with Disconnect.
                    if (!m_serialPort.Online)
                    {
                        if (!m_serialPort.Open())
                        {
                            return Task.FromResult(CommunicationResult.Disconnect);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("DeviceSerialPortInterface3.WriteData Exception: " + ex.Message);
                    return Task.FromResult(CommunicationResult.Disconnect);
                }

                m_serialPort.Flush();
                // Leftover bytes are dropped before sending so that the following read sees only
                // the reply to this command.
                lock (reciveData)
                {
                    reciveData.Clear();
                }
                m_serialPort.Write(dataToSend);
                Trace.WriteLine("DeviceSerialPortInterface3.WriteData PC->COM: " + dataToSend.Length.ToString() + " byte OK");
                // The task is already completed; no asynchronous work happens here.
                return Task.FromResult(CommunicationResult.OK);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DeviceSerialPortInterface3.WriteData Exception: " + ex.Message);
            }
            return Task.FromResult(CommunicationResult.Error);
        }
        /// <summary>
        /// Polls the buffer every 100 ms. With no data, the read ends once waitTime passes timeOut:
        /// with timeOut 1000, waitTime reaches 1100 after eleven sleeps and the method returns
        /// Timeout. Once bytes arrive, each new byte resets waitTime and timeOut drops to 100, so
        /// the reply is taken after two empty polls, about 200 ms after the last byte.
        /// </summary>
        protected CommunicationResult DataRead(out byte[] response, CancellationToken cancellationToken, int timeOut = 500, int nessesaryLength = -1)
        {
            try
            {
                // A null m_serialPort throws here, and the catch below handles it.
                if (!m_serialPort.Online)
                {
                    if (!m_serialPort.Open())
                    {
                        response = null;
                        return CommunicationResult.Error;
                    }

                }

                Trace.WriteLine("DeviceSerialPortInterface3.DataRead: start ( timeOut = " + timeOut.ToString() + "ms, nessesaryLength:" + nessesaryLength.ToString() + " )");
                int waitPeriod = 100;

                int waitTime = 0;
                int dataCountLast = 0;



                while (true)
                {
                    lock (reciveData)
                    {

                        // An expected length ends the read as soon as exactly that many bytes are
                        // buffered. A value of -1 never matches.
                        if (waitTime > timeOut || reciveData.Count == nessesaryLength)
                        {
                            if (reciveData.Count == 0)
                            {
                                response = null;

                                Trace.WriteLine("DeviceSerialPortInterface3.DataRead: read:  waitTime: " + waitTime.ToString() + " TIMEOUT!");
                                return CommunicationResult.Timeout;
                            }

                            response = reciveData.ToArray();
                            reciveData.Clear();
                            // With an expected length, a different count after the silence is
                            // reported as Timeout, and the bytes are still removed from the
                            // buffer.
                            if (nessesaryLength != -1)
                            {
                                if (response.Length == nessesaryLength)
                                {

                                    Trace.WriteLine("DeviceSerialPortInterface3.DataRead: read: " + response.Length.ToString() + "/" + nessesaryLength.ToString() + " bajt(-s) waitTime:" + waitTime.ToString() + "ms");
                                    return CommunicationResult.OK;
                                }
                                else
                                {
                                    Trace.WriteLine("DeviceSerialPortInterface3.DataRead: read: " + response.Length.ToString() + "/" + nessesaryLength.ToString() + " bajt(-s) waitTime:" + waitTime.ToString() + "ms");
                                    return CommunicationResult.Timeout;
                                }
                            }

                            Trace.WriteLine("DeviceSerialPortInterface3.DataRead: read: " + response.Length.ToString() + " bajt(-s) waitTime:" + waitTime.ToString() + "ms");
                            return CommunicationResult.OK;

                        }
                    }
                    // A change in count since the last pass restarts the silence window.
                    if (reciveData.Count == dataCountLast)
                    {
                        waitTime += waitPeriod;
                        Trace.WriteLine("DeviceSerialPortInterface3.DataRead: wait " + waitTime.ToString());
                        Thread.Sleep(waitPeriod);
                    }
                    else
                    {
                        waitTime = 0;
                        dataCountLast = reciveData.Count;
                        // After the first bytes arrive, the original timeout no longer applies;
                        // only a quiet spell of about 200 ms ends the read.
                        timeOut = 100;

                        Trace.WriteLine("DeviceSerialPortInterface3.DataRead: read " + dataCountLast.ToString());
                    }



                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DeviceSerialPortInterface3.DataRead: exception:" + ex.Message);
            }
            response = null;
            // Cancellation is reported only when an exception has ended the read.
            if (cancellationToken.IsCancellationRequested)
            {
                return CommunicationResult.Cancelation;
            }
            return CommunicationResult.Error;
        }

        public void Dispose()
        {
            // Listeners are dropped first so that no event reaches them while the background task
            // winds down.
            onTemperatureUpdate = null;
            onHumeditlyUpdate = null;
            onDiagnosticUpdate = null;
            onDistansUpdate = null;
            // Waits for the background task before the port is released, so the task cannot be
            // left mid-request on a disposed port.
            StopOnLineWork();
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
            if (m_serialPort != null)
            {
                m_serialPort.Dispose();
                m_serialPort = null;
            }
        }
        #endregion Event


        public event onTemperatureUpdateDelegate onTemperatureUpdate;
        public event onHumeditlyUpdateDelegate onHumeditlyUpdate;
        public event onDistansUpdateDelegate onDistansUpdate;
        public delegate void onTemperatureUpdateDelegate(decimal? newTemp);
        public delegate void onHumeditlyUpdateDelegate(decimal? newHum);
        public delegate void onDistansUpdateDelegate(decimal? newDistans);
        /// <summary>
        /// Replaces any running background job with the sensor poll: one OnLineWork pass, then a 5
        /// s pause that cancellation cuts short.
        /// </summary>
        public void StartOnLineWork()
        {
            if (onLineTask != null)
            {
                StopOnLineWork();
            }
            // A new source is needed for each run because StopOnLineWork disposes and nulls the
            // old one.
            _cancellationTokenSource = new CancellationTokenSource();
            onLineTask = Task.Run(() =>
            {
                // Reads the field on every pass, which is why StopOnLineWork nulls it only after
                // this task has ended.
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    OnLineWork();
                    try
                    {
                        Task.Delay(5000).Wait(_cancellationTokenSource.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        // we don't really care about this
                    }
                }
            });
        }

        /// <summary>
        /// Blocks until the running task finishes its current request, which can take up to about
        /// 5.5 s for a sensor read and about 1 s for a diagnostic read.
        /// </summary>
        public void StopOnLineWork()
        {
            // Any exception from waiting, such as one from a faulted task, is swallowed.
            try
            {
                if (_cancellationTokenSource != null)
                {
                    // Cancels first so that the loop or stream exits at its next check, then waits
                    // for it.
                    _cancellationTokenSource.Cancel();

                    if (onLineTask != null)
                    {
                        onLineTask.Wait();
                        onLineTask.Dispose();
                        onLineTask = null;
                    }
                    // Disposed and nulled only after the task has finished, because the running
                    // loop reads this field.
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The requests sent depend on extraSensors: DHT22 asks for humidity, DS18B20 for
        /// temperature, the combined value for both, and A01NYUB for distance; NaN and Uart send
        /// nothing. Each reply is published, as null when it lacks the OK prefix or does not parse.
        /// </summary>
        private void OnLineWork()
        {
            if (Configuration.extraSensors == SAM_Configuration.ExtraSensor.DHT22_sensor || Configuration.extraSensors == SAM_Configuration.ExtraSensor.DS18B20andDHT22)
            {
                // CancellationToken.None lets a request that has started finish. Cancellation is
                // checked after the reply so that nothing is published once stopping has begun.
                if (WriteAndRead(GETHum_REQUEST, out byte[] response, CancellationToken.None, 5000) == CommunicationResult.OK)
                {
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    string tempStr = Encoding.ASCII.GetString(response);
                    decimal? temp = null;

                    if (tempStr.StartsWith(OK_RESPONSE))
                    {
                        tempStr = tempStr.Substring(OK_RESPONSE.Length);
                        // NumberStyles.Number accepts the trailing CRLF, and the invariant culture
                        // fixes the decimal point, so OK\r\n23.5\r\n yields 23.5 in any locale.
                        if (decimal.TryParse(tempStr, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal temp2))
                        {
                            temp = temp2;
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("SAM_Communication.OnLineWork: Humeditly No OK responst!");
                    }
                    onHumeditlyUpdate?.Invoke(temp);
                }
            }

            // Checked before the temperature request, so a stop during the humidity read skips
            // that request.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }
            if (Configuration.extraSensors == SAM_Configuration.ExtraSensor.DS18B20_sensor || Configuration.extraSensors == SAM_Configuration.ExtraSensor.DS18B20andDHT22)
            {
                if (WriteAndRead(GETTemp_REQUEST, out byte[] response, CancellationToken.None, 5000) == CommunicationResult.OK)
                {
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    string tempStr = Encoding.ASCII.GetString(response);
                    decimal? temp = null;

                    if (tempStr.StartsWith(OK_RESPONSE))
                    {
                        tempStr = tempStr.Substring(OK_RESPONSE.Length);
                        if (decimal.TryParse(tempStr,NumberStyles.Number, CultureInfo.InvariantCulture, out decimal temp2))
                        {
                            temp = temp2;
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("SAM_Communication.OnLineWork: temp No OK responst!");
                    }
                    onTemperatureUpdate?.Invoke(temp);
                }
            }
            if (Configuration.extraSensors == SAM_Configuration.ExtraSensor.A01NYUB)
            {
                // The distance read gets 5500 ms, the longest window in this method.
                if (WriteAndRead(GETDistans_REQUEST, out byte[] response, CancellationToken.None, 5500 ) == CommunicationResult.OK)
                {
                    if (_cancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }
                    string tempStr = Encoding.ASCII.GetString(response);
                    decimal? temp = null;

                    if (tempStr.StartsWith(OK_RESPONSE))
                    {
                        tempStr = tempStr.Substring(OK_RESPONSE.Length);
                        if (decimal.TryParse(tempStr,NumberStyles.Number, CultureInfo.InvariantCulture, out decimal temp2))
                        {
                            temp = temp2;
                        }
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("SAM_Communication.OnLineWork: distans No OK responst!");
                    }
                    onDistansUpdate?.Invoke(temp);
                }
            }
        }
    }
}
