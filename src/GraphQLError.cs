using System.Collections.Generic;
using Newtonsoft.Json;

namespace SolmeNex.GraphQL.Client
{
    /// <summary>
    /// One error entry from a GraphQL response; fields missing from the JSON keep their defaults,
    /// so the flags read false and the nullable codes null.
    /// </summary>
    public class GraphQLError
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("severity")]
        public string Severity { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Nullable so an absent code stays distinct from a code of zero.
        /// </summary>
        [JsonProperty("code")]
        public int? Code { get; set; }

        /// <summary>
        /// Error code specific to the endpoint
        /// </summary>
        [JsonProperty("api_error_code")]
        public int? APIErrorCode { get; set; }

        /// <summary>
        /// A user friendly summary of the error.
        /// </summary>
        [JsonProperty("summary")]
        public string Summary { get; set; }

        /// <summary>
        /// A user friendly description of the error, used as a secondary line of details after error.message.
        /// This field can be included in your queries.
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// In dev mode, includes debugging information to assist in solving the error.
        /// </summary>
        [JsonProperty("debug_info")]
        public string DebugInfo { get; set; }

        /// <summary>
        /// Suggests whether the error should be shown to the viewer, or whether it's just informational.
        /// </summary>
        [JsonProperty("is_silent")]
        public bool IsSilent { get; set; }

        /// <summary>
        /// Suggests whether the error message and what we tell the viewer should encourage them to attempt the request again or not.
        /// </summary>
        [JsonProperty("is_transient")]
        public bool IsTransient { get; set; }

        /// <summary>
        /// Suggests whether Edge Repair / Reauth Prompts should show up for this error, to automatically revoke tokens or request reauth.
        /// </summary>
        [JsonProperty("requires_reauth")]
        public bool RequiresReauth { get; set; }

        /// <summary>
        /// Allow user to retry prompt on viewer facing errors.
        /// This will capture errors where users are not authorized to perform actions, and will turn off the edge repair channel.
        /// </summary>
        [JsonProperty("allow_user_retry")]
        public bool AllowUserRetry { get; set; }

        /// <summary>
        /// Path within the query where the error arose, kept as the raw string the server sent.
        /// </summary>
        [JsonProperty("query_path")]
        public string QueryPath { get; set; }

        [JsonProperty("fbtrace_id")]
        public string FBTraceId { get; set; }

        /// <summary>
        /// Present only when the server attaches exception details; otherwise null.
        /// </summary>
        [JsonProperty("exception")]
        public GraphQLErrorException Exception { get; set; }
    }

    /// <summary>
    /// Exception details nested inside an error; every field may be null when the server omits it.
    /// </summary>
    public class GraphQLErrorException
    {
        [JsonProperty("class")]
        public string Class { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("stack_trace")]
        public List<string> StackTrace { get; set; }
    }
}
