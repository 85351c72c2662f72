/*
 * Holds one device configuration as read from the device's JSON and written back through the
 * whitelist resolvers. Property names double as JSON keys and must stay in step with those
 * resolvers' name lists. With default Json.NET settings the enums travel as integers, so each
 * member's number is what the device sees.
 */
namespace SAM1.Communication
{
    public class SAM_Configuration
    {
        public enum CommunicationType
        {
            NaN = -1,
            NB_CATM_GSM = 0,
            NB = 1,
            CATM = 2,
            GSM = 3
        };

        public enum ExtraSensor
        {
            NaN = 0,
            DS18B20_sensor = 1,
            DHT22_sensor = 2,
            DS18B20andDHT22 = 3,
            A01NYUB = 4,
            Uart = 5,
        };
        public enum SensorType
        {
            NC = 0,
            NO = 1
        };

        public enum TestFrequency
        {
            /// <summary>
            /// Members are numbered implicitly from 0 in this order, so inserting one shifts the
            /// value of every member after it.
            /// </summary>
            Period_1,
            Period_2,
            Period_3,
            Period_4,
            Period_6,
            Period_8,
            Period_12,
            Period_24,
            Period_48,
            Period_96,

        }

        public string SN { get; set; }
        public string softVersion { get; set; }
        public CommunicationType comType { get; set; }
        /// <summary>
        /// _ReadConfiguration raises any value below 1 to 1.
        /// </summary>
        public int pcbVersion { get; set; }
        public int chNumber { get; set; }
        public ExtraSensor extraSensors { get; set; }
        public SensorType sensorType { get; set; }
        public string serwer { get; set; }
        public string port { get; set; }
        public string APN { get; set; }
        public string PIN { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string applications { get; set; }
        public int startTime { get; set; }
        public TestFrequency periodTime { get; set; }

    }
}
