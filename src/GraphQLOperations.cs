/*
 * Holds the records passed between the client and its transports. A transport turns a
 * GraphQLRequest into an HTTP call and answers with a GraphQLResponseStream. The first response
 * posted to that stream is the initial one, and later posts, used for live queries, are updates.
 * Response equality looks only at data and error, which is how the poller spots a changed result.
 * Disposing or cancelling a stream raises OnCancelled, which is how a poller learns to stop.
 */
namespace SolmeNex.GraphQL.Client
{
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;

    internal abstract class GraphQLRequest
    {
        public string operationName;
        public string document;
        public string docId;
        public IDictionary<string, object> variables;
        public List<MultipartFile> files;

        /// <summary>
        /// Set by HttpTransport to the byte length of the request body it sends.
        /// </summary>
        public long size;

        public string graphqlType;
    }

    internal class GraphQLQuery : GraphQLRequest
    {
    }

    internal class GraphQLMutation : GraphQLRequest
    {
    }

    internal class GraphQLLiveQuery : GraphQLRequest
    {
      /// <summary>
      /// Checked at the top of each polling loop pass and set true when the polling transport's
      /// stream is cancelled, so a poll already in flight still completes.
      /// </summary>
      public bool Cancelled = false;
      /// <summary>
      /// Delay in milliseconds before the first poll and between polls, as passed to Task.Delay.
      /// </summary>
      public int PollingInterval;
      public System.Threading.CancellationTokenSource TokenSource;
    }

    internal class GraphQLResponse
    {
        public string data;
        public string error;
        public string queryName;
        public string type;

        // size in bytes
        public long size;

        public float latency;

        /// <summary>
        /// Only data and error count, so two responses with the same payload are equal even if
        /// their size, latency, name or type differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is GraphQLResponse response &&
                   data == response.data &&
                   error == response.error;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields as Equals so equal responses hash alike; a null field
            // contributes zero.
            int hashCode = -1962828610;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(data);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(error);
            return hashCode;
        }
    }

    internal class GraphQLResponseStream : System.IDisposable
    {
        public const string INITIAL = "Initial";
        public const string UPDATED = "Updated";

        /// <summary>
        /// Starts with an empty handler so NoteConnectionClosed can raise it with no subscribers.
        /// </summary>
        public event System.Action OnConnectionClosed = () => { };

        public event System.Action OnCancelled;

        public GraphQLResponse InitialResponse
        {
            get; set;
        }

        public void Cancel()
        {
            if (OnCancelled != null)
            {
                OnCancelled();
            }
        }

        /// <summary>
        /// The sync callback receives only the initial response, whether it is set before or after
        /// that response arrives.
        /// </summary>
        public void SetResponseCallback(System.Action<GraphQLResponse> callback)
        {
            _responseCallbackSync = callback;
            if (InitialResponse != null)
            {
                _responseCallbackSync(InitialResponse);
            }
        }

        public void SetResponseCallback(System.Func<GraphQLResponse, Task> callback)
        {
            // Replays an existing initial response at once; responses posted later arrive through
            // PostResponse.
            _responseCallback = callback;
            if (InitialResponse != null)
            {
                _responseCallback(InitialResponse);
            }
        }

        /// <summary>
        /// The first response posted becomes InitialResponse, is tagged Initial and goes to the
        /// sync callback; later ones are tagged Updated. The async callback gets every response,
        /// and its Task is not awaited.
        /// </summary>
        public void PostResponse(GraphQLResponse response)
        {
            if (InitialResponse == null)
            {
               InitialResponse = response;
               response.type = INITIAL;
               _responseCallbackSync?.Invoke(response);
            }
            else
            {
               response.type = UPDATED;
            }

            if (_responseCallback != null)
            {
                _responseCallback(response);
            }
        }

        public void NoteConnectionClosed()
        {
            this.OnConnectionClosed();
        }

        private System.Action<GraphQLResponse> _responseCallbackSync = null;
        private System.Func<GraphQLResponse, Task> _responseCallback = null;
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Cancel();
            }
        }
    }
}
