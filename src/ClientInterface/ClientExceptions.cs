using System;

namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// Thrown when the client is used before Initialize.
    /// </summary>
    public class NotInitializedException : Exception
    {
        public NotInitializedException() : base("GraphQLClient was not initialized") { }
    }

    /// <summary>
    /// Thrown when a request is made while the application is offline.
    /// </summary>
    public class OfflineException : Exception
    {
        public OfflineException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when a request in flight is ended because the application was suspended.
    /// </summary>
    public class ApplicationSuspendedException : Exception
    {
        public ApplicationSuspendedException(string message) : base(message) { }
    }
}
