using System;

namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// Backend error codes that the client reads.
    /// </summary>
    public enum GraphErrorCode
    {
        RateLimitExceeded = 1675004,
    }

    public static class GraphErrorCodeExtensions
    {
        /// <summary>
        /// True only for a code that GraphErrorCode defines.
        /// </summary>
        public static bool IsGraphQLErrorCode(this int errorCode)
        {
            return Enum.IsDefined(typeof(GraphErrorCode), errorCode);
        }

        public static GraphErrorCode GetGraphQLErrorCode(this int errorCode)
        {
            return (GraphErrorCode)errorCode;
        }
    }
}
