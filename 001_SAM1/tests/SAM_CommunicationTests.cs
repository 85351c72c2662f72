using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SAM1.Communication;
using Xunit;
using static SAM1.Communication.SAM_Configuration;

namespace SAM1.Tests
{
    /// <summary>
    /// SAM_Communication against the device stand-in, joined as SAM_Finder joins it. One class, so
    /// the tests run one at a time: the Detector and the polling task are static.
    /// </summary>
    public class SAM_CommunicationTests : IDisposable
    {
        private readonly List<IDisposable> toDispose = new List<IDisposable>();

        private static JObject DeviceData()
        {
            return JObject.Parse(@"{
                ""configuration"": { ""SN"": ""C123456-0CD"", ""softVersion"": ""1.2.0"", ""comType"": 1, ""pcbVersion"": 2,
                    ""chNumber"": 3, ""extraSensors"": 3, ""sensorType"": 1, ""serwer"": ""mqtt.example"", ""port"": ""1883"",
                    ""APN"": ""internet"", ""PIN"": ""1234"", ""Username"": ""sam"", ""Password"": ""secret"",
                    ""applications"": ""app"", ""startTime"": 6, ""periodTime"": 4 },
                ""temperature"": ""21.5"", ""humidity"": ""40.5"", ""distance"": ""1234"",
                ""modem"": [ ""AT+CPIN?\r\n+CPIN: READY"", ""AT+CSQ\r\n+CSQ: 20,99"" ]
            }");
        }

        private DeviceStandIn Start(JObject data)
        {
            var device = DeviceStandIn.Start(data);
            toDispose.Add(device);
            return device;
        }

        private SAM_Communication Connect(DeviceStandIn device)
        {
            var detector = new SAM_Communication();
            toDispose.Insert(0, detector);
            Assert.True(detector.TryConnectToPort(device.PortPath));
            SAM_Communication.Detector = detector;
            return detector;
        }

        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            foreach (IDisposable item in toDispose)
            {
                item.Dispose();
            }
            SAM_Communication.Detector = null;
        }

        [Fact]
        public void TryConnectToPort_ReadsTheDeviceConfiguration()
        {
            JObject data = DeviceData();
            ((JObject)data["configuration"]).Remove("pcbVersion");

            SAM_Configuration configuration = Connect(Start(data)).Configuration;

            Assert.Equal("C123456-0CD", configuration.SN);
            Assert.Equal("1.2.0", configuration.softVersion);
            Assert.Equal(CommunicationType.NB, configuration.comType);
            Assert.Equal(ExtraSensor.DS18B20andDHT22, configuration.extraSensors);
            Assert.Equal(TestFrequency.Period_6, configuration.periodTime);
            Assert.Equal("mqtt.example", configuration.serwer);
            Assert.Equal(6, configuration.startTime);
            Assert.Equal(1, configuration.pcbVersion);
        }

        [Fact]
        public void TryConnectToPort_IsFalseForABadReplyOrNoReply()
        {
            JObject data = DeviceData();
            data["configuration"] = "{ not json";
            var badReply = new SAM_Communication();
            Assert.False(badReply.TryConnectToPort(Start(data).PortPath));
            // The port was closed again, so nothing more reaches the device.
            Assert.False(badReply.ResetDevice());

            using (DeviceStandIn silent = DeviceStandIn.Silent())
            {
                Assert.False(new SAM_Communication().TryConnectToPort(silent.PortPath));
            }
        }

        [Theory]
        [InlineData(ExtraSensor.DS18B20_sensor, true, false, false)]
        [InlineData(ExtraSensor.DHT22_sensor, false, true, false)]
        [InlineData(ExtraSensor.DS18B20andDHT22, true, true, false)]
        [InlineData(ExtraSensor.A01NYUB, false, false, true)]
        public void StartOnLineWork_RaisesTheReadingsOfItsSensors(ExtraSensor sensors, bool temperature, bool humidity, bool distance)
        {
            JObject data = DeviceData();
            data["configuration"]["extraSensors"] = (int)sensors;
            SAM_Communication detector = Connect(Start(data));
            var readings = new ConcurrentDictionary<string, decimal?>();
            detector.onTemperatureUpdate += value => readings["temperature"] = value;
            detector.onHumeditlyUpdate += value => readings["humidity"] = value;
            detector.onDistansUpdate += value => readings["distance"] = value;
            int expected = (temperature ? 1 : 0) + (humidity ? 1 : 0) + (distance ? 1 : 0);

            // A culture with a decimal comma: the readings must still parse as "21.5".
            CultureInfo culture = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pl-PL");
            try
            {
                detector.StartOnLineWork();
                WaitFor(() => readings.Count == expected);
                detector.StopOnLineWork();
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = culture;
            }

            Assert.Equal(expected, readings.Count);
            Assert.Equal(temperature ? 21.5m : (decimal?)null, readings.GetValueOrDefault("temperature"));
            Assert.Equal(humidity ? 40.5m : (decimal?)null, readings.GetValueOrDefault("humidity"));
            Assert.Equal(distance ? 1234m : (decimal?)null, readings.GetValueOrDefault("distance"));
        }

        [Fact]
        public void StartOnLineWork_RaisesNullForAReadingThatIsNotANumber()
        {
            JObject data = DeviceData();
            data["configuration"]["extraSensors"] = (int)ExtraSensor.DHT22_sensor;
            data["humidity"] = "n/a";
            SAM_Communication detector = Connect(Start(data));
            var raised = new ManualResetEventSlim();
            decimal? humidity = 0;
            detector.onHumeditlyUpdate += value => { humidity = value; raised.Set(); };

            detector.StartOnLineWork();

            Assert.True(raised.Wait(5000));
            Assert.Null(humidity);
        }

        [Fact]
        public void ReadConfiguration_BringsBackTheDeviceValues()
        {
            SAM_Communication detector = Connect(Start(DeviceData()));
            detector.Configuration.serwer = "edited.example";
            detector.Configuration.startTime = 23;

            Assert.True(detector.ReadConfiguration());

            Assert.Equal("mqtt.example", detector.Configuration.serwer);
            Assert.Equal(6, detector.Configuration.startTime);
        }

        [Fact]
        public void ResetDevice_IsTrueWhenTheDeviceAnswersOk()
        {
            Assert.True(Connect(Start(DeviceData())).ResetDevice());
        }

        [Fact]
        public void RunDiagnostic_HandsOnTheModemLines_AndDisposeReturns()
        {
            SAM_Communication detector = Connect(Start(DeviceData()));
            var lines = new ConcurrentQueue<string>();
            detector.onDiagnosticUpdate += newInfo => Array.ForEach(newInfo, lines.Enqueue);

            Assert.True(detector.RunDiagnostic());
            WaitFor(() => lines.Count >= 5);

            Assert.Equal(new[] { "OK", "AT+CPIN?", "+CPIN: READY", "AT+CSQ", "+CSQ: 20,99" }, lines);
            // The device is quiet now: Dispose must still stop the stream.
            Assert.True(Task.Run(detector.Dispose).Wait(5000));
        }

        [Fact]
        public void ReadFavoriteConfiguration_CopiesTheUserFieldsAndKeepsTheDeviceIdentity()
        {
            SAM_Communication saved = Connect(Start(DeviceData()));
            Assert.True(saved.SaveConfigurationAsFavorite());

            JObject other = DeviceData();
            JObject configuration = (JObject)other["configuration"];
            configuration.Merge(JObject.Parse(@"{ ""SN"": ""C654321-000"", ""softVersion"": ""2.0.0"", ""pcbVersion"": 3, ""chNumber"": 7,
                ""serwer"": ""other.example"", ""Username"": ""other"", ""startTime"": 12, ""periodTime"": 9, ""comType"": 3 }"));
            SAM_Communication detector = Connect(Start(other));

            Assert.True(detector.ReadFavoriteConfiguration());

            Assert.Equal("mqtt.example", detector.Configuration.serwer);
            Assert.Equal("sam", detector.Configuration.Username);
            Assert.Equal(3, detector.Configuration.chNumber);
            Assert.Equal(6, detector.Configuration.startTime);
            Assert.Equal(TestFrequency.Period_6, detector.Configuration.periodTime);
            Assert.Equal(CommunicationType.NB, detector.Configuration.comType);
            Assert.Equal("C654321-000", detector.Configuration.SN);
            Assert.Equal("2.0.0", detector.Configuration.softVersion);
            Assert.Equal(3, detector.Configuration.pcbVersion);
        }

        [Fact]
        public void ReadFavoriteConfiguration_IsFalseWithNoFavouriteSaved()
        {
            SAM1.Properties.Settings.Default.favouriteSettings = "";

            Assert.False(new SAM_Communication().ReadFavoriteConfiguration());
        }
    }
}
