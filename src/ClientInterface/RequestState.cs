namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// Where a request is in its life in the client.
    /// </summary>
    public enum RequestState
    {
        Created,
        ProcessingAccessViolation,
        ProcessingOnClientReady,
        ProcessingRequest,
        ProcessingResponse,
        Waiting,
        ProcessingCleanupFailed,
        ProcessingCleanupComplete,
    }

    public static class RequestStateExtensions
    {
        /// <summary>
        /// A label of at most 10 characters for the verbose log column.
        /// </summary>
        public static string ToVerboseLogFormat(this RequestState requestState)
        {
            switch (requestState)
            {
                case RequestState.Created: return "Created";
                case RequestState.ProcessingAccessViolation: return "AccessWait";
                case RequestState.ProcessingOnClientReady: return "Queued";
                case RequestState.ProcessingRequest: return "Requesting";
                case RequestState.ProcessingResponse: return "Response";
                case RequestState.Waiting: return "Waiting";
                case RequestState.ProcessingCleanupFailed: return "CleanFail";
                case RequestState.ProcessingCleanupComplete: return "Done";
                default: return requestState.ToString();
            }
        }
    }
}
