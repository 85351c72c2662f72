/*
 * A Json.NET contract resolver that ignores every property whose JSON name is not in a fixed set
 * of twelve settings. Only those settings are serialized, and SerializeUserConfiguration uses it
 * to build the GSMConfig command.
 */
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace SAM1.Communication
{


    class UserSerializedResolver : DefaultContractResolver
    {
        private readonly HashSet<string> acceptedProperties;

        public UserSerializedResolver()
        {
            // Names must match SAM_Configuration's property names exactly, since the default
            // HashSet comparer is case-sensitive. SN, softVersion, pcbVersion and chNumber are
            // left out.
            this.acceptedProperties = new HashSet<string>()
            {
                "serwer",
                "APN",
                "port",
                "PIN",
                "Username",
                "Password",
                "applications",
                "startTime",
                "periodTime",
                "extraSensors",
                "sensorType",
                "comType"


            };
        }
        protected override IList<JsonProperty> CreateProperties(System.Type type, Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            var properties = base.CreateProperties(type, memberSerialization);
            foreach (JsonProperty property in properties)
            {
                if (!this.acceptedProperties.Contains(property.PropertyName))
                {
                    // An ignored property is skipped both when serializing and when deserializing
                    // with this resolver.
                    property.Ignored = true;

                }
            }
            return properties;
        }
    }

}
