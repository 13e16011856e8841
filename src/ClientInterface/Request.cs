using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// Base of every query and mutation request: its id, state, result source and what its last
    /// attempt left behind.
    /// </summary>
    public abstract class Request
    {
        private const int DefaultTimeoutMs = 30000;

        public bool forceRequestWhenOffline { get; private set; }
        public RequestType requestType { get; private set; }
        public long requestId { get; private set; }
        public RequestState requestState { get; private set; }
        public TaskCompletionSource<object> taskCompletionSource { get; private set; }
        public string clientMutationId { get; private set; }
        public CancellationToken cancellationToken { get; private set; }
        public int attemptsPerformed { get; protected set; }
        public string rawResponseData { get; private set; }
        public Exception exception { get; private set; }

        protected Request(bool forceRequestWhenOffline, RequestType requestType)
        {
            this.forceRequestWhenOffline = forceRequestWhenOffline;
            this.requestType = requestType;
            this.clientMutationId = Guid.NewGuid().ToString();
            this.cancellationToken = CancellationToken.None;
            this.taskCompletionSource = new TaskCompletionSource<object>();
            this.requestState = RequestState.Created;
        }

        public void SetRequestId(long requestId)
        {
            this.requestId = requestId;
        }

        public void SetRequestState(RequestState requestState)
        {
            this.requestState = requestState;
        }

        /// <summary>
        /// Set before the request is sent; a cancelled token keeps the request from completing
        /// with a result.
        /// </summary>
        public void SetCancellationToken(CancellationToken cancellationToken)
        {
            this.cancellationToken = cancellationToken;
        }

        /// <summary>
        /// The time a request may take, in milliseconds; the client raises it to its minimum.
        /// </summary>
        public virtual int GetTimeoutMs()
        {
            return DefaultTimeoutMs;
        }

        public void RegisterRawResponseData(string rawResponseData)
        {
            this.rawResponseData = rawResponseData;
        }

        public void RegisterException(Exception exception)
        {
            this.exception = exception;
        }

        /// <summary>
        /// Makes a finished request ready to be sent again.
        /// </summary>
        public void ResetStateForUserInitiatedRetry()
        {
            this.taskCompletionSource = new TaskCompletionSource<object>();
            this.attemptsPerformed = 0;
            this.rawResponseData = null;
            this.exception = null;
            this.requestState = RequestState.Created;
        }

        public abstract void PerformRequest();

        public abstract bool SupportsClientMutationId();

        public abstract IGraphQLOperation GetCodeGenInfo();
    }
}
