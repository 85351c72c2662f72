using System;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SerialNumberManager
{
    internal class SerialNumberGenerator: ISerialNumberGenerator
    {
        /// <summary>
        /// Each pattern requires an uppercase letter first, and the 4- or 6-character bodies give
        /// the 5- or 7-character prefixes.
        /// </summary>
        public const string InitialSNPattern = "^[A-Z]{1}[0-9A-Z]{4}$";
        public const string SNPattern = "^[A-Z]{1}[0-9A-Z]{4}-[0-9A-Z]{3}$";
        public const string InitialSNPatternNewDevice = "^[A-Z]{1}[0-9A-Z]{6}$";
        public const string SNPatternNewDevice = "^[A-Z]{1}[0-9A-Z]{6}-[0-9A-Z]{3}$";

        public string GenerateSerialNubmer(string initialSerialNumber, string seed)
        {
            if (!IsInitialSerialNumberFormatValid(initialSerialNumber))
            {
                throw new ArgumentException("Incorrect format of initialSerialNumber");
            }

            string valueToHash = string.Concat(initialSerialNumber, seed);
            string result = string.Empty;

            byte[] stringToByteArray = Encoding.ASCII.GetBytes(valueToHash);

            using (MD5 md5Obj = MD5.Create())
            {
                // BitConverter yields uppercase hex pairs joined by hyphens, so removing the
                // hyphens leaves 32 hex digits and the postfix only ever holds 0-9 and A-F.
                result = BitConverter.ToString(md5Obj.ComputeHash(stringToByteArray)).Replace("-", "");
            }

            // For example, a digest beginning 3F9 turns A1234 into A1234-3F9.
            string snPostfix = result.Substring(0, 3).ToUpper();

            return string.Format("{0}-{1}", initialSerialNumber, snPostfix);
        }

        public bool IsSerialNumberValid(string serialNumber, string seed)
        {
            if (!IsSerialNumberFormatValid(serialNumber))
            {
                return false;
            }

            // The format was checked above, so the first 5 or 7 characters form a valid prefix,
            // using the same letter split as the format checks.
            string actualInitialSerialNumber = string.Empty;

            // for legacy
            if(serialNumber[0] == 'A' || serialNumber[0] == 'B' || serialNumber[0] == 'I' || serialNumber[0] == 'J')
            {
                actualInitialSerialNumber = serialNumber.Substring(0, 5);
            }
            else
            {
                actualInitialSerialNumber = serialNumber.Substring(0, 7);
            }

            string actualSerialNumber = string.Empty;

            // A throw during regeneration is reported as invalid instead of propagating.
            try
            {
                actualSerialNumber = GenerateSerialNubmer(actualInitialSerialNumber, seed);
            }
            catch (Exception)
            {
                return false;
            }

            return serialNumber == actualSerialNumber;
        }

        public bool IsSerialNumberFormatValid(string serialNumber)
        {
            // serialNumber[0] throws on an empty string, and SerialNumberManager rejects blank
            // input before calling.
            Regex re = new Regex(SNPattern);
            Regex re2 = new Regex(SNPatternNewDevice);

            // for legacy
            if (serialNumber[0] == 'A' || serialNumber[0] == 'B' || serialNumber[0] == 'I' || serialNumber[0] == 'J')
            {
                return re.IsMatch(serialNumber);
            }

            return re2.IsMatch(serialNumber);
        }

        public bool IsInitialSerialNumberFormatValid(string initialiSerialNumber)
        {
            Regex re = new Regex(InitialSNPattern);
            Regex re2 = new Regex(InitialSNPatternNewDevice);

            // for legacy
            if (initialiSerialNumber[0] == 'A' || initialiSerialNumber[0] == 'B' || initialiSerialNumber[0] == 'I' || initialiSerialNumber[0] == 'J')
            {
                return re.IsMatch(initialiSerialNumber);
            }

            return re2.IsMatch(initialiSerialNumber);
        }
    }
}
