/*
 * Contract for building a serial number from an initial number and a seed, and for checking both
 * formats.
 */
namespace SerialNumberManager
{
    public interface ISerialNumberGenerator
    {
        string GenerateSerialNubmer(string initialSerialNumber, string seed);

        bool IsSerialNumberValid(string serialNumber, string seed);

        bool IsSerialNumberFormatValid(string serialNumber);

        bool IsInitialSerialNumberFormatValid(string serialNumber);
    }
}
