using System;
using Xunit;

namespace SerialNumberManager.Tests
{
    public class SerialNumberManagerTests
    {
        // Expected suffixes: the first three hex digits of MD5(initial number + seed), worked out
        // outside this code.
        [Theory]
        [InlineData("C123456", "C123456-0CD")]
        [InlineData("A1234", "A1234-A30")]
        public void GenerateSerialNubmer_AppendsHashOfInitialNumberAndSeed(string initial, string expected)
        {
            Assert.Equal(expected, SerialNumberManager.Create().GenerateSerialNubmer(initial));
        }

        [Fact]
        public void IsSerialNumberValid_AcceptsOnlyTheSuffixOfItsOwnSeed()
        {
            var manager = SerialNumberManager.Create();
            Assert.True(manager.IsSerialNumberValid(manager.GenerateSerialNubmer("C123456")));
            Assert.False(manager.IsSerialNumberValid("C123456-0CE"));

            var otherSeed = SerialNumberManager.Create();
            otherSeed.Seed = "other-seed";
            Assert.False(otherSeed.IsSerialNumberValid("C123456-0CD"));
            Assert.Equal("C123456-B7F", otherSeed.GenerateSerialNubmer("C123456"));
        }

        [Fact]
        public void FormatChecks_TellInitialFromFullAndLegacyFromNewLength()
        {
            var manager = SerialNumberManager.Create();
            Assert.True(manager.IsInitialSerialNumberFormatValid("C123456"));
            Assert.False(manager.IsInitialSerialNumberFormatValid("C123456-0CD"));
            Assert.True(manager.IsInitialSerialNumberFormatValid("J9Z8Y"));
            Assert.False(manager.IsInitialSerialNumberFormatValid("J9Z8Y12"));
            Assert.False(manager.IsInitialSerialNumberFormatValid("C1234"));

            Assert.True(manager.IsSerialNumberFormatValid("A1234-A30"));
            Assert.False(manager.IsSerialNumberFormatValid("A123456-A30"));
            Assert.False(manager.IsSerialNumberFormatValid("C1234-A30"));
            Assert.False(manager.IsSerialNumberFormatValid("C123456"));
        }

        [Fact]
        public void WhiteSpaceInput_IsRejected()
        {
            const string input = "   ";
            var manager = SerialNumberManager.Create();
            Assert.Throws<ArgumentException>(() => manager.GenerateSerialNubmer(input));
            Assert.False(manager.IsSerialNumberValid(input));
            Assert.False(manager.IsSerialNumberFormatValid(input));
            Assert.False(manager.IsInitialSerialNumberFormatValid(input));
        }

        [Fact]
        public void ErrorPaths_Throw()
        {
            var manager = SerialNumberManager.Create();
            Assert.Throws<ArgumentException>(() => manager.GenerateSerialNubmer("C12345"));
            Assert.False(manager.IsSerialNumberValid("C12345-0CD"));

            manager.Seed = "first";
            Assert.Throws<InvalidOperationException>(() => manager.Seed = "second");
            Assert.Throws<ArgumentNullException>(() => manager.SetSerialNumberGenerator(null));
        }
    }
}
