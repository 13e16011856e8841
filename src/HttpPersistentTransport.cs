/*
 * Runs a live query as a long-lived HTTP POST whose response body is read chunk by chunk and split
 * into CRLF-terminated lines. Each non-blank line is posted to a GraphQLResponseStream as a
 * GraphQLResponse. ExecuteAsync returns the stream at once and leaves a background loop running
 * that rebuilds the request and reconnects whenever the body ends, until the live query is
 * cancelled or a request times out. When a main-thread executor is supplied, responses reach
 * subscribers only when its pending actions are run. Blank lines are counted as heartbeats in a
 * static counter shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using SolmeNex.GraphQL.ClientInterface;


namespace SolmeNex.GraphQL.Client
{
    internal class HttpPersistentTransport : IGraphQLClientTransport, IDisposable
    {
        private IGraphQLClientEvents logger;
        const int BUFF_SIZE = 1024;
        /// <summary>
        /// Sent as the X-Heartbeat-Interval-Ms header on every request; because it is static, a
        /// change applies to all instances from their next connection.
        /// </summary>
        public static string HeartbeatInterval = "60000";
        public static int HeartbeatCount = 0;

        public string Endpoint { get; set; }
        public string AccessToken { private get; set; }
        public IDictionary<string, string> CustomAppHeaders
        {
            get { return _customAppHeaders; }
            set
            {
                _customAppHeaders = value;
            }
        }
        /// <summary>
        /// Volatile, so a dictionary swapped in from another thread is seen by the next request
        /// built. GetHttpRequest reads it once, so a swap during a build cannot mix two
        /// dictionaries.
        /// </summary>
        private volatile IDictionary<string, string> _customAppHeaders = new Dictionary<string, string>();

        private HttpRequestManager http_;

        public HttpPersistentTransport(IGraphQLClientEvents logger)
        {
            this.logger = logger;
            http_ = new HttpRequestManager();
        }

        public async Task<GraphQLResponseStream> ExecuteAsync(GraphQLRequest graphQLRequest, MinimalMainThreadExecutor mainThreadExecutor)
        {
            // Any request other than a GraphQLLiveQuery throws InvalidCastException here.
            var request = (GraphQLLiveQuery)graphQLRequest;
            GraphQLResponseStream responseStream = new GraphQLResponseStream();
            // Not awaited: reading runs in the background, and the stream is returned before any
            // data arrives.
            ReadFromStream(request, responseStream, mainThreadExecutor);

            await Task.Run(() => { });
            return responseStream;
        }

        private HttpRequestMessage GetHttpRequest(GraphQLRequest graphQLRequest)
        {
            var content = new StringBuilder();
            // Builds a form-encoded body; for example, operationName "Foo", docId "12" and
            // variables {"a":1} give
            // lq_config_id=socialvr_Foo&doc_id=12&variables=%7B%22a%22%3A1%7D.
            content.Append("lq_config_id=socialvr_" + graphQLRequest.operationName);
            // NOTE: Either document or docId must be specified;
            if (!string.IsNullOrEmpty(graphQLRequest.docId))
            {
                content.Append("&doc_id=" + Uri.EscapeDataString(graphQLRequest.docId));
            }
            if (!string.IsNullOrEmpty(graphQLRequest.document))
            {
                content.Append("&doc=" + Uri.EscapeDataString(graphQLRequest.document));
            }
            if (graphQLRequest.variables != null)
            {
                content.Append("&variables=" + Uri.EscapeDataString(JsonConvert.SerializeObject(graphQLRequest.variables)));
            }

            var httpRequest = new HttpRequestMessage(HttpMethod.Post, new Uri(Endpoint));
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("OAuth", AccessToken);
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(HttpHeaderConstants.APPLICATION_JSON));
            httpRequest.Content = new StringContent(content.ToString());
            httpRequest.Content.Headers.ContentType = new MediaTypeWithQualityHeaderValue(HttpHeaderConstants.APPLICATION_X_WWW_FORM_URLENCODED);
            httpRequest.Content.Headers.ContentLength = content.Length;

            var appHeaders = _customAppHeaders;
            foreach (var key in appHeaders.Keys)
            {
                // TryAddWithoutValidation skips header format checks and returns false instead of
                // throwing when a header cannot be added, so such a header is left off.
                httpRequest.Headers.TryAddWithoutValidation(key, appHeaders[key]);
            }
            // Generate read timeout, if there's not a heartbeat in a little while, reconnect
            httpRequest.Headers.Add("X-Heartbeat-Interval-Ms", HeartbeatInterval);

            return httpRequest;
        }

        /// <summary>
        /// Async void, so exceptions thrown here are not seen by ExecuteAsync's caller. The loop
        /// reconnects until the query is cancelled or a connection times out.
        /// </summary>
        private async void ReadFromStream(GraphQLLiveQuery liveQuery, GraphQLResponseStream responseStream, MinimalMainThreadExecutor mainThreadExecutor)
        {
            // Adjust buffer values depending on expected query
            char[] buf = new char[BUFF_SIZE];
            int total_len = 0;
            var lineBuffer = new StringBuilder();

            // Replaces any source already on the live query; the reader below is closed when this
            // source's token is cancelled.
            liveQuery.TokenSource = new CancellationTokenSource();
            var sampleRequest = GetHttpRequest(liveQuery);
            // This request is never sent; it only measures the body size in bytes for
            // liveQuery.size.
            liveQuery.size = (await sampleRequest.Content.ReadAsByteArrayAsync()).Length;

            while (!liveQuery.Cancelled)
            {
                // Reset for each connection, so a partial line left by a dropped connection is
                // discarded and not joined to the next connection's data.
                lineBuffer.Clear();
                total_len = 0;

                // Built anew for each connection because an HttpRequestMessage cannot be sent
                // twice.
                var httpRequest = GetHttpRequest(liveQuery);
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                try
                {
                    using (var response = await http_.OpenPersistentStream(httpRequest))
                    {
                        // Latency covers only the wait for OpenPersistentStream, and the same
                        // value is attached to every line from this connection.
                        var latency = stopWatch.Elapsed;
                        stopWatch.Reset();
                        using (var body = await response.Content.ReadAsStreamAsync())
                        {
                            using (var reader = new StreamReader(body))
                            {
                                // Closing the reader on cancellation interrupts a pending
                                // ReadAsync that would otherwise wait for the server's next chunk.
                                using (liveQuery.TokenSource.Token.Register(() =>
                                {
                                    reader.Close();
                                }))
                                {
                                    // .ReadLineAsync() is not reading whole lines at a time for me, so over-writing it with the below
                                    while (!liveQuery.Cancelled)
                                    {
                                        int len = await reader.ReadAsync(buf, 0, BUFF_SIZE);
                                        // Zero means the server ended the body; breaking out lets
                                        // the outer loop reconnect unless the query was cancelled.
                                        if (len == 0)
                                        {
                                            reader.Close();
                                            break;
                                        }

                                        lineBuffer.Append(buf, 0, len);
                                        total_len += len;
                                        try
                                        {
                                            // Lines are emitted when a read chunk ends on CRLF;
                                            // each line the chunk holds goes out on its own.
                                            if (!liveQuery.Cancelled && total_len > 1 && lineBuffer[total_len - 2] == '\r' && lineBuffer[total_len - 1] == '\n')
                                            {
                                                // The check runs on the whole buffer, so a chunk
                                                // ending mid-line waits for more data. For example,
                                                // "a" CRLF "b" is held, then "c" CRLF makes the
                                                // buffer "a" CRLF "bc" CRLF, which gives lines "a"
                                                // and "bc". The final CRLF is cut first so Split
                                                // leaves no empty last element.
                                                string[] lines = lineBuffer.ToString(0, total_len - 2).Split(new[] { "\r\n" }, StringSplitOptions.None);
                                                lineBuffer.Clear();
                                                total_len = 0;
                                                foreach (string part in lines)
                                                {
                                                    string line = part + "\r\n";
                                                    // Counts chars including the restored CRLF; for
                                                    // example, "abc" gives 5.
                                                    int size = line.Length; // measured in chars for 2 bytes per char for UTF-16

                                                    // A part is blank when two CRLFs were adjacent in
                                                    // the buffer; such heartbeat lines are counted, not
                                                    // posted.
                                                    if (string.IsNullOrWhiteSpace(line))
                                                    {
                                                        // Store the count for the heartbeat
                                                        HeartbeatCount++;
                                                        continue;
                                                    }

                                                    var resp = new GraphQLResponse { data = line, queryName = liveQuery.operationName, size = size, latency = (float)latency.TotalMilliseconds };
                                                    // With an executor, the post waits for its next
                                                    // RunPendingActions call; without one, it runs on
                                                    // whatever thread resumed this loop.
                                                    if (mainThreadExecutor != null)
                                                    {
                                                        mainThreadExecutor.RunOnMainThread(() => responseStream.PostResponse(resp));
                                                    }
                                                    else
                                                    {
                                                        responseStream.PostResponse(resp);
                                                    }
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            // Nothing awaits this method, so a line that fails is logged
                                            // and the stream is read on.
                                            logger.LogError(ex.Message + ex.StackTrace);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (IOException)
                {
                    // Connection was closed through regular cancellation, do nothing.
                }
                catch (System.Threading.Tasks.TaskCanceledException)
                {
                    // A timeout stops reconnecting. Nothing awaits this method, so the failure is
                    // logged instead of thrown.
                    logger.LogError(new GraphQLConnectivityException("Timed out waiting for response for live query " + liveQuery.operationName));
                    // Returning ends the reconnect loop for good, so the live query gets no
                    // further responses.
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // Only logged; the outer loop then checks Cancelled and reconnects if the
                    // query is still live.
                    logger.LogError("Persistent " + liveQuery.operationName + " connection closed on cancellation");
                }
            }
        }

        public void Dispose()
        {
        }

    }

}
