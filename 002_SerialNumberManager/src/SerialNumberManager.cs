/*
 * Wraps an ISerialNumberGenerator with a seed and with guards against null or blank input.
 * Generation and validation pass the Seed getter's result to the generator, which prefers a stored
 * custom seed and otherwise falls back to DefaultSeed. Instances come from Create because the
 * constructor is protected. When no generator is given, SerialNumberGenerator is used, and
 * SetSerialNumberGenerator can replace it later.
 */
using System;

namespace SerialNumberManager
{
    public class SerialNumberManager : ISerialNumberManager
    {
        private const string DefaultSeed = "<DEFAULT_SEED_PLACEHOLDER>";
        private string customSeed;

        private ISerialNumberGenerator serialNumberGenerator;

        public string Seed
        {
            // The getter is private. A custom seed that is null or whitespace is ignored in favour
            // of DefaultSeed, and the exception branch is reached only if both are blank.
            private get
            {
                if (!string.IsNullOrWhiteSpace(customSeed))
                {
                    return customSeed;
                }
                else if (!string.IsNullOrWhiteSpace(DefaultSeed))
                {
                    return DefaultSeed;
                }
                else
                {
                    throw new InvalidOperationException("Seed is null or empty");
                }
            }

            set
            {
                // This checks the stored seed, not the new value: the first non-blank seed stays
                // fixed and any later set throws, while blank values can be set freely before
                // that.
                if (!string.IsNullOrWhiteSpace(customSeed))
                {
                    throw new InvalidOperationException("Value could not be null or empty!");
                }

                customSeed = value;
            }
        }

        protected SerialNumberManager(ISerialNumberGenerator serialNumberGenerator = null)
        {
            if (serialNumberGenerator == null)
            {
                this.serialNumberGenerator = new SerialNumberGenerator();
            }
            else
            {
                this.serialNumberGenerator = serialNumberGenerator;
            }
        }

        public virtual bool IsInitialSerialNumberFormatValid(string initialSerialNumber)
        {
            if (string.IsNullOrWhiteSpace(initialSerialNumber))
            {
                return false;
            }

            return serialNumberGenerator.IsInitialSerialNumberFormatValid(initialSerialNumber);
        }

        public virtual bool IsSerialNumberValid(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return false;
            }

            // Seed is read on each call, so a seed set after construction applies to later checks.
            return serialNumberGenerator.IsSerialNumberValid(serialNumber, Seed);
        }

        public virtual bool IsSerialNumberFormatValid(string serialNumber)
        {
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                return false;
            }

            return serialNumberGenerator.IsSerialNumberFormatValid(serialNumber);
        }

        public virtual string GenerateSerialNubmer(string initialSerialNumber)
        {
            // Blank input throws here, and other malformed input throws ArgumentException from the
            // default generator.
            if (string.IsNullOrWhiteSpace(initialSerialNumber))
            {
                throw new ArgumentException("Parameter initialSerialNumber could not be null or empty");
            }

            return serialNumberGenerator.GenerateSerialNubmer(initialSerialNumber, Seed);
        }

        public virtual void SetSerialNumberGenerator(ISerialNumberGenerator serialNumberGenerator)
        {
            if (serialNumberGenerator == null)
            {
                throw new ArgumentNullException("serialNumberGenerator");
            }

            this.serialNumberGenerator = serialNumberGenerator;
        }

        public static SerialNumberManager Create(ISerialNumberGenerator serialNumberGenerator = null)
        {
            return new SerialNumberManager(serialNumberGenerator);
        }
    }
}
