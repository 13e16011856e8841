/*
 * Reads and writes IFragment types whose JSON combines several nested fragment models.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolmeNex.GraphQL.Client
{
   public class NestedFragmentConverter<T> : JsonConverter where T : IFragment
    {
        public override bool CanConvert(System.Type objectType)
        {
            return typeof(T).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            // The JSON is loaded once so the same object can both build T and be handed to
            // CovertNestedFragments.
            var obj = JObject.Load(reader);
            var ret = obj.ToObject<T>();
            ret.CovertNestedFragments(obj);
            return ret;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            JObject jsonObj = MergeFragments(value as IFragment, serializer);
            if (jsonObj != null) {
                jsonObj.WriteTo(writer);
            }
            else if (value != null) {
                // Fallback for a fragment without any non-null nested fragment; unlike
                // MergeFragments it does not pass the serializer, so that serializer's settings
                // are not applied.
                JObject.FromObject(value).WriteTo(writer);
            }
            else {
                writer.WriteNull();
            }
        }

        /// <summary>
        /// Merges nested fragments left to right: later ones overwrite earlier scalar values for
        /// the same key, nested objects merge recursively, and arrays are replaced whole. For
        /// example, {a:1,l:[1,2]} then {b:2,l:[3]} give {a:1,b:2,l:[3]}. Returns null for a null
        /// fragment, a null list, or a list of only null entries.
        /// </summary>
        internal static JObject MergeFragments(IFragment frag, JsonSerializer serializer)
        {
            IEnumerable<GraphQLModel> nestedFragments = frag?.GetNestedFragments();
            if (nestedFragments == null) return null;
            JObject jsonObj = null;
            foreach (GraphQLModel subFrag in nestedFragments)
            {
                if (subFrag is null)
                {
                    continue;
                }
                var jsonSubFrag = JObject.FromObject(subFrag, serializer);
                if (jsonObj == null)
                {
                    jsonObj = jsonSubFrag;
                }
                else
                {
                    jsonObj.Merge(jsonSubFrag, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Replace
                    });
                }
            }
            return jsonObj;
        }
    }
}
