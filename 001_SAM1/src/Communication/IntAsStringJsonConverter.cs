/*
 * A Json.NET converter for integer types, plain or nullable, that writes each value as a JSON
 * string in the invariant culture. It reads a value only from a numeric or null token and hands
 * the conversion to a separate serializer. JsonExtensions.IsIntegerType decides which types the
 * converter claims.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Numerics;

namespace SAM1.Communication
{
    public class IntAsStringJsonConverter : JsonConverter
    {


        /// <summary>
        /// Also claims int?, long? and the like, because IsIntegerType unwraps Nullable first.
        /// </summary>
        public override bool CanConvert(Type objectType) =>
            objectType.IsIntegerType();

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Integer:
                case JsonToken.Float:
                case JsonToken.Null: // For nullable ints.
                    // Delegates to a plain serializer that has no converters registered, so this
                    // converter is not entered again for the same value.
                    return defaultSerializer.Deserialize(reader, objectType);
                default:
                    // Any string, boolean, object or array token throws, including a quoted number
                    // such as "5".
                    throw new JsonSerializationException(string.Format("Token \"{0}\" of type {1} was not a JSON integer", reader.Value, reader.TokenType));
            }
        }

        public override bool CanWrite { get { return true; } }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the integer as a JSON string, e.g. 5 as "5", in the invariant culture.
            JToken.FromObject(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)).WriteTo(writer);
        }

        readonly JsonSerializer defaultSerializer = new JsonSerializer();
    }
    public static class JsonExtensions
    {
        public static bool IsIntegerType(this Type type)
        {
            // Unwraps Nullable<T> so int? is tested as int. For a non-nullable type
            // GetUnderlyingType returns null, and the type is kept as it is.
            type = Nullable.GetUnderlyingType(type) ?? type;
            // char, decimal and the floating-point types are not counted.
            if (type == typeof(long) || type == typeof(ulong)
            || type == typeof(int) || type == typeof(uint)
            || type == typeof(short) || type == typeof(ushort)
            || type == typeof(byte) || type == typeof(sbyte)
            || type == typeof(BigInteger))
                return true;
            return false;
        }
    }


}
