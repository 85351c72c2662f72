using Newtonsoft.Json;
using SAM1.Communication;
using Xunit;

namespace SAM1.Tests
{
    public class IntAsStringJsonConverterTests
    {
        [Fact]
        public void WriteJson_WritesTheIntegerAsAString()
        {
            Assert.Equal("{\"chNumber\":\"-5\"}", JsonConvert.SerializeObject(new { chNumber = -5 }, new IntAsStringJsonConverter()));
        }
    }
}
