/*
 * Json.NET converters that take effect on the properties or types that name them. Two read JSON
 * into a concrete class and hand it back typed as its interface. One maps Unix seconds to
 * DateTime, and two map enum names through GraphQLUtils, so unrecognised names become the enum's
 * unknown member. Each CanConvert returns true, so each converter applies wherever it is attached
 * and does not choose types itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolmeNex.GraphQL.Client
{
    public class ConcreteConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Deserializes as the concrete T whatever objectType asks for, so an interface-typed
            // member receives a T instance.
            return serializer.Deserialize<T>(reader);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
    public class ConcreteListConverter<I, T> : JsonConverter where T : I
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var list = serializer.Deserialize<List<T>>(reader);
            if (list == null) {
                return null;
            }
            // Each element is cast up to I, so the result is a List<I>; a JSON null yields null,
            // not an empty list.
            return list.Select(x => (I) x ).ToList();
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }

    public class DateTimeConverter : JsonConverter {
        public static readonly System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var seconds = serializer.Deserialize<int>(reader);
            // Zero or negative seconds read as DateTime.MinValue; for example, 0 gives MinValue
            // while 86400 gives one day past the epoch in UTC.
            if (seconds <= 0) {
                return System.DateTime.MinValue;
            }
            return epoch.AddSeconds(seconds);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var time = (System.DateTime) value;
            // MinValue is written as 0, the inverse of the read rule. Other values become whole
            // seconds since the epoch; Convert.ToInt32 rounds fractions and throws
            // OverflowException for times outside the int range.
            if (time == System.DateTime.MinValue) {
                serializer.Serialize(writer, 0);
                return;
            }
            var secondsSinceEpoch = System.Convert.ToInt32((time - epoch).TotalSeconds);
            serializer.Serialize(writer, secondsSinceEpoch);
        }
    }


    public class EnumConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return GraphQLUtils.ConvertString2Enum<T>(serializer.Deserialize<string>(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value.ToString());
        }
    }
    public class EnumListConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return true;
        }
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            return GraphQLUtils.ConvertString2Enum<T>(serializer.Deserialize<List<string>>(reader));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var typedValue = value as List<T>;
            List<string> strList= null;
            if (typedValue != null)
            {
                // Unknown members are dropped on write, so a list read from ["A", "Bogus"] is
                // written back as ["A"]. A value that is not a List<T> is written as JSON null.
                strList = typedValue.Where(x => !GraphQLUtils.IsUnknown(x)).Select(x=>x.ToString()).ToList();
            }
            serializer.Serialize(writer, strList);

        }
    }
}
