/*
 * Static helpers shared by the models, converters and operations. They map enum names to enum
 * values with a fallback, flatten operation parameters into JSON-ready values, and deserialize
 * JSON off the calling thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolmeNex.GraphQL.ClientInterface;

namespace SolmeNex.GraphQL.Client
{
    public static class GraphQLUtils
    {
        private const string UNKNOWN_ENUM_VALUE = "__UnknownValue";
        /// <summary>
        /// Accepts an enum or a nullable enum; any other T throws ArgumentException before any
        /// parsing happens.
        /// </summary>
        public static T ConvertString2Enum<T>(string str)
        {
            Type type = typeof(T);
            var isEnum=type.IsEnum;
            if(!isEnum){
                var underlyingType = Nullable.GetUnderlyingType(type);
                if (underlyingType==null || !underlyingType.IsEnum) {
                    throw new ArgumentException("Requested type should be a enum or nullable of enum, but " + type.FullName + " was requested.");
                }
                type = underlyingType;
            }
            try
            {
                // A null, empty or unparseable string falls through. A plain enum then gets its
                // __UnknownValue member (Enum.Parse throws if the enum has none), and a nullable
                // enum gets null. Enum.Parse is case-sensitive here and also accepts numeric
                // strings such as "7" even when no member has that value.
                if (!string.IsNullOrEmpty(str))
                {
                    return (T)Enum.Parse(type, str);
                }
            }
            catch (ArgumentException)
            {
            }
            if (isEnum) {
                return (T) Enum.Parse(type, UNKNOWN_ENUM_VALUE);
            }
            return default;
        }

        /// <summary>
        /// A null list stays null; each element goes through the single-value conversion, so the
        /// result keeps the same length and order.
        /// </summary>
        public static List<T> ConvertString2Enum<T>(List<string> strList) {
            if (strList == null) {
                return null;
            }
            var enumList = new List<T>();
            foreach (var enumString in strList)
            {
                enumList.Add(ConvertString2Enum<T>(enumString));
            }
            return enumList;
        }

        public static object ConvertObject2Json(object item)
        {
            if (item is IGraphQLInputObject) {
                return (item as IGraphQLInputObject).GetParams();
            }
            else if (item is Enum) {
                return item.ToString();
            }
            else {
                return item;
            }
        }

        public static IDictionary<string, object> Convert4Json(IDictionary<string, object> inDict)
        {
            var outDict = new Dictionary<string, object>();
            foreach (var param in inDict)
            {
                // Only List<T> instances are expanded element by element, and only one level deep;
                // arrays and other IList types go through ConvertObject2Json whole.
                if (param.Value != null && param.Value is IList &&
                    param.Value.GetType().IsGenericType && param.Value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                {
                    var items = new List<object>();
                    foreach (var item in param.Value as IList)
                    {
                        items.Add(ConvertObject2Json(item));
                    }
                    outDict[param.Key] = items;
                }
                else
                {
                    outDict[param.Key] = ConvertObject2Json(param.Value);
                }
            }
            return outDict;
        }

        /// <summary>
        /// Matches by name, so any value whose ToString is "__UnknownValue" counts as unknown.
        /// </summary>
        public static bool IsUnknown<T>(T enumValue)
        {
            return enumValue.ToString() == UNKNOWN_ENUM_VALUE;
        }

        public static async Task<T> DeserializeAsync<T>(string data)
        {
            // Parses on a thread-pool thread; because of ConfigureAwait(false), the caller's
            // continuation may not resume on its original context.
            return await Task.Run(() =>
            {
                return JsonConvert.DeserializeObject<T>(data);
            }).ConfigureAwait(false);
        }
    }
}
