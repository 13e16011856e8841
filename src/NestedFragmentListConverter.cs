/*
 * List counterpart of NestedFragmentConverter that applies the same nested-fragment handling to
 * each element of an IEnumerable of fragments.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolmeNex.GraphQL.Client
{
    public class NestedFragmentListConverter<T> : JsonConverter where T : IFragment
    {
        public override bool CanConvert(System.Type objectType)
        {
            return typeof(IEnumerable<T>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            var array = JArray.Load(reader);
            // Elements are paired with the JSON array by index; null elements are left as they
            // are, without nested conversion.
            var ret = array.ToObject<List<T>>();
            for (int i = 0; i < ret.Count; i++)
            {
                JToken eachObj = array[i];
                if (ret[i] != null) {
                    ret[i].CovertNestedFragments(eachObj);
                }
            }
            return ret;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is System.Collections.IEnumerable arr) {
                var jArray = new JArray();
                foreach (var model in arr) {
                    // Each element is merged as in the single converter, with plain serialization
                    // and then a JSON null as fallbacks, so the output array keeps the input's
                    // length.
                    var jsonObj = NestedFragmentConverter<T>.MergeFragments(model as IFragment, serializer);
                    if (jsonObj != null) {
                        jArray.Add(jsonObj);
                    }else if (model != null)
                    {
                        jArray.Add(JToken.FromObject(model));
                    }
                    else {
                        jArray.Add(JValue.CreateNull());
                    }
                }
                jArray.WriteTo(writer);
            }
            else {
                // A non-enumerable value, including null, goes to the serializer as it is.
                serializer.Serialize(writer, value);
            }
        }
    }
}
