/*
 * Runs a live query by sending it once over a lazily created HttpTransport, then keeps re-sending
 * it in a background loop at the query's polling interval. Each poll result that differs from the
 * last one, by data and error, is posted to the same stream as an update. Cancelling or disposing
 * the returned stream sets the query's Cancelled flag, which ends the loop at its next pass.
 */
using System.Threading.Tasks;

namespace SolmeNex.GraphQL.Client
{
    using System;
    using System.Collections.Generic;

    class HttpPollingTransport : IGraphQLClientTransport
    {
        /// <summary>
        /// Counts successful polls across every instance; polls that throw are not counted.
        /// </summary>
        public static int TOTAL_NUM_POLL_REQUESTS = 0;
        public string Endpoint { get; set; }
        public string AccessToken { private get; set; }

        private volatile IDictionary<string, string> _customAppHeaders = new Dictionary<string, string>();

        public IDictionary<string, string> CustomAppHeaders
        {
            get { return _customAppHeaders; }
            set
            {
                _customAppHeaders = value;
                if (_httpTransport != null)
                {
                    _httpTransport.CustomAppHeaders = value;
                }
            }
        }

        private HttpTransport _httpTransport;
        /// <summary>
        /// Builds the inner transport on first use and reuses it afterward, so Endpoint and
        /// AccessToken are read only at that first call; header changes reach it through the
        /// CustomAppHeaders setter.
        /// </summary>
        private HttpTransport GetHttpTransport(string endpoint, string accessToken, IDictionary<string, string> customAppHeaders)
        {
            if (_httpTransport != null)
            {
                return _httpTransport;
            }
            else
            {
                _httpTransport = new HttpTransport
                {
                    Endpoint = endpoint,
                    AccessToken = accessToken,
                    CustomAppHeaders = customAppHeaders,
                };
                return _httpTransport;
            }
        }

        public async Task<GraphQLResponseStream> ExecuteAsync(GraphQLRequest graphQLRequest, MinimalMainThreadExecutor executor)
        {
            if (graphQLRequest is GraphQLLiveQuery == false)
            {
                throw new GraphQLClientInfraException("GraphQLRequest must be a GraphQLLiveQuery for this transport.");
            }

            var graphQLLiveQueryRequest = (GraphQLLiveQuery)graphQLRequest;

            var resp = await GetHttpTransport(Endpoint, AccessToken, CustomAppHeaders).ExecuteAsync(graphQLLiveQueryRequest, executor);
            resp.OnCancelled += () => { graphQLLiveQueryRequest.Cancelled = true; };
            // Not awaited: the initial response is returned to the caller while polling continues
            // in the background.
            StartHttpPollingAsync(graphQLLiveQueryRequest, resp, executor);

            return resp;
        }

        private async void StartHttpPollingAsync(GraphQLLiveQuery liveQuery, GraphQLResponseStream responseStream, MinimalMainThreadExecutor executor)
        {
            await Task.Delay(liveQuery.PollingInterval);
            var httpTransport = GetHttpTransport(Endpoint, AccessToken, CustomAppHeaders);

            // Each poll is compared against this, so only changed results are posted; for example,
            // three identical polls post nothing.
            var lastResponse = responseStream.InitialResponse;
            while (!liveQuery.Cancelled)
            {
                GraphQLResponseStream resp;
                try
                {
                    resp = await httpTransport.ExecuteAsync(liveQuery, executor);
                }
                catch (Exception)
                {
                    // Nothing awaits this method, so a failed poll is dropped and the next one
                    // tries again.
                    await Task.Delay(liveQuery.PollingInterval);
                    continue;
                }
                TOTAL_NUM_POLL_REQUESTS++;
                if (!lastResponse.Equals(resp.InitialResponse))
                {
                    responseStream.PostResponse(resp.InitialResponse);
                    lastResponse = resp.InitialResponse;
                }
                await Task.Delay(liveQuery.PollingInterval);
            }
        }

        public void Dispose()
        {
        }
    }
}
