/*
 * A Json.NET contract resolver that marks every property as ignored unless its JSON name is SN,
 * pcbVersion or chNumber. Serializing a configuration with it therefore yields only these three
 * fields, which SaveFabricalConfgiration sends in the FactoryConfig command.
 */
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace SAM1.Communication
{


    class FabricalSerializedResolver : DefaultContractResolver
    {
        private readonly HashSet<string> acceptedProperties;

        public FabricalSerializedResolver()
        {
            this.acceptedProperties = new HashSet<string>()
            {

                "SN",
                "pcbVersion",
                "chNumber",
            };
        }
        protected override IList<JsonProperty> CreateProperties(System.Type type, Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);
            foreach (JsonProperty property in properties)
            {
                // The match is on the JSON name and uses the default HashSet comparer, so it is
                // case-sensitive.
                if (!this.acceptedProperties.Contains(property.PropertyName))
                {
                    property.Ignored = true;

                }
            }
            return properties;
        }
    }

}
