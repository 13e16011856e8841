/*
 * Turns a raw GraphQL response body into either the JSON text of its data member or a thrown
 * exception. Newtonsoft.Json deserialization is wrapped so that any parse failure surfaces as
 * GraphQLResponseParseException carrying the raw text. ExtractDataStringFromResponse parses the
 * whole body as ResponsePayload, then checks the single error member, then the error list, and
 * returns the data member as a string only when neither holds an error. Callers then pass that
 * string back into ProcessModel for their target type. Each server error becomes a
 * GraphQLRequestException, and rate-limit codes get their own subtype.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolmeNex.GraphQL.ClientInterface;

namespace SolmeNex.GraphQL.Client
{
    public static class ClientExtensions
    {
        public static T ProcessModel<T>(string dataString)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(dataString);
            }
            catch(Exception e)
            {
                // The raw response text becomes the exception message, so the failing body shows
                // up in logs, and the original exception is kept as the inner one.
                throw new GraphQLResponseParseException(dataString, e);
            }
        }

        public static object ProcessModel(string dataString, Type type)
        {
            try
            {
                return JsonConvert.DeserializeObject(dataString, type);
            }
            catch(Exception e)
            {
                throw new GraphQLResponseParseException(dataString, e);
            }
        }

        /// <summary>
        ///     Returns the data portion of a response or throws an GraphQLRequestException in the case of an error
        /// </summary>
        internal static string ExtractDataStringFromResponse(GraphQLResponse response)
        {
            var responsePayload = ProcessModel<ResponsePayload>(response.data);
            // An empty or "null" body reads as no payload, which is a parse failure too.
            if (responsePayload == null)
            {
                throw new GraphQLResponseParseException(response.data, null);
            }

            // The single error member is checked before the list, so when both are present only
            // this one is reported.
            if (responsePayload.error != null)
            {
                throw CreateGraphQLRequestExceptionFromError(responsePayload.error);
            }

            if (responsePayload.errors != null && responsePayload.errors.Count > 0)
            {
                // One error is thrown as is. Two or more, for example three, become an
                // AggregateException holding three GraphQLRequestExceptions in server order.
                if (responsePayload.errors.Count == 1)
                {
                    throw CreateGraphQLRequestExceptionFromError(responsePayload.errors[0]);
                }

                Exception[] exceptions = new Exception[responsePayload.errors.Count];
                for (int i = 0; i < responsePayload.errors.Count; i++)
                {
                    GraphQLError error = responsePayload.errors[i];
                    exceptions[i] = CreateGraphQLRequestExceptionFromError(error);
                }
                throw new AggregateException(exceptions);
            }

            // Serializes the data member back to text so the caller can deserialize it into its
            // own model type.
            return responsePayload.data.ToString();
        }

        public static GraphQLRequestException CreateGraphQLRequestExceptionFromError(GraphQLError error)
        {
            // Message precedence is the exception's message, then DebugInfo, then the plain
            // Message.
            string message;
            if (error.Exception != null)
            {
                message = error.Exception.Message;
            }
            else if (error.DebugInfo != null)
            {
                message = error.DebugInfo;
            }
            else
            {
                message = error.Message;
            }

            // A missing code becomes 0. For example, message "bad" with no code and trace "x"
            // gives "bad (error code: 0, trace ID: x)".
            int errorCode = error.Code.GetValueOrDefault();
            message = string.Format("{0} (error code: {1}, trace ID: {2})", message, errorCode, error.FBTraceId);

            // The base exception is built first to map the int onto graphErrorCode. A rate-limit
            // code then yields the subtype with the same code and message.
            var ex = new GraphQLRequestException(errorCode, message);
            if (ex.graphErrorCode == GraphErrorCode.RateLimitExceeded)
            {
                return new GraphQLRequestExceptionRateLimitExceeded(errorCode, message);
            }

            return ex;
        }
    }
}
