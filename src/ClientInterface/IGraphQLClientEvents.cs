using System;

namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// Logging and request outcome callbacks. The library's caller hands in the implementation.
    /// </summary>
    public interface IGraphQLClientEvents
    {
        void LogVerbose(string message);
        void LogInfo(Exception exception);
        void LogError(Exception exception);
        void LogError(string message);
        void OnRequestSucceeded(Request request);
        void OnRequestFailed(Request request);
    }
}
