/*
 * Top-level response shape holding a single error, an error list, and data kept as raw JSON text
 * for later typed parsing; null properties are left out when it is serialized.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace SolmeNex.GraphQL.Client
{
    public class ResponsePayload
    {
        [Preserve]
        [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
        public GraphQLError error { get; set; }
        [Preserve]
        [JsonProperty("errors", NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.List<GraphQLError> errors { get; set; }

        [Preserve]
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public JRaw data { get; set; }

    }
}
