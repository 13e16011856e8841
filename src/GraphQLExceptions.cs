/*
 * Defines the exceptions the client throws, all derived from the abstract GraphQLException. Parse,
 * connectivity, infrastructure and configuration errors are internal. Request errors and their
 * rate-limit subtype are public, so callers can catch them and read the server's error code.
 * InternalMutateData treats GraphQLConnectivityException as retryable, and ClientExtensions
 * produces the parse and request errors.
 */
using System;
using SolmeNex.GraphQL.ClientInterface;

namespace SolmeNex.GraphQL.Client
{
    public abstract class GraphQLException : Exception
    {
        public GraphQLException() : base() { }
        public GraphQLException(string message) : base(message) { }
        public GraphQLException(string message, Exception innerException) : base(message, innerException) { }
    }

    internal class GraphQLResponseParseException : GraphQLException
    {
        public GraphQLResponseParseException() : base() { }
        /// <summary>
        /// ExtractDataStringFromResponse passes the raw response text as the message and may pass
        /// null as the inner exception.
        /// </summary>
        public GraphQLResponseParseException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>Known/runtime exception communicating with the backend server. Safe-ish to retry.</summary>
    internal class GraphQLConnectivityException : GraphQLException
    {
        public GraphQLConnectivityException() : base() { }
        public GraphQLConnectivityException(string message) : base(message) { }
    }

    /// <summary>Known/runtime exception in the GraphQLClient. Not actionable, shouldn't retry.</summary>
    internal class GraphQLClientInfraException : GraphQLException
    {
        public GraphQLClientInfraException() : base() { }
        public GraphQLClientInfraException(string message) : base(message) { }
    }

    /// <summary>Configuration exception in the GraphQLClient. Can be non-retryable due to configuration issues.</summary>
    internal class GraphQLClientConfigException : GraphQLException
    {
        public GraphQLClientConfigException() : base() { }
        public GraphQLClientConfigException(string message) : base(message) { }
    }

    /// <summary>Known/runtime exception based on the questions or mutations made from the client. Shouldn't retry.</summary>
    public class GraphQLRequestException : GraphQLException
    {
        public readonly GraphErrorCode graphErrorCode;
        public readonly int errorCode;

        /// <summary>
        /// These two constructors leave both codes at their defaults.
        /// </summary>
        public GraphQLRequestException() : base() { }
        public GraphQLRequestException(string message) : base(message) { }

        public GraphQLRequestException(int errorCode, string message) : base(message)
        {
            // graphErrorCode is set only when the int maps to a known GraphErrorCode. Otherwise it
            // keeps the enum's default value, while errorCode always holds the raw number.
            if (errorCode.IsGraphQLErrorCode())
            {
                this.graphErrorCode = errorCode.GetGraphQLErrorCode();
            }
            this.errorCode = errorCode;
        }
    }

    /// <summary>
    /// Created by CreateGraphQLRequestExceptionFromError when the mapped code is RateLimitExceeded,
    /// so callers can catch rate limits apart from other request errors.
    /// </summary>
    public class GraphQLRequestExceptionRateLimitExceeded : GraphQLRequestException
    {
        public GraphQLRequestExceptionRateLimitExceeded(int errorCode, string message) : base(errorCode, message) { }
    }
}
