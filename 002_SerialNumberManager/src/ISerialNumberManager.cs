/*
 * Contract for a seed-holding wrapper over ISerialNumberGenerator: its methods take no seed, and
 * the generator can be swapped at run time.
 */
namespace SerialNumberManager
{
    public interface ISerialNumberManager
    {
        string Seed { set; }
        string GenerateSerialNubmer(string initialSerialNumber);

        bool IsSerialNumberValid(string serialNumber);

        bool IsSerialNumberFormatValid(string serialNumber);

        bool IsInitialSerialNumberFormatValid(string serialNumber);

        void SetSerialNumberGenerator(ISerialNumberGenerator serialNumberGenerator);
    }
}
