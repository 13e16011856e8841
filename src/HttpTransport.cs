/*
 * Sends one GraphQL request as a single HTTP POST and wraps the whole reply body in a stream whose
 * initial response is already set. The document, document id, variables and access token travel in
 * the query string built by GetFullURL; attached files go in the body as multipart form data.
 * Request size, response size and the time until response headers arrive are recorded on the
 * request and response.
 */
namespace SolmeNex.GraphQL.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Newtonsoft.Json;

    internal class HttpTransport : IGraphQLClientTransport
    {
        public string Endpoint { get; set; }
        public string AccessToken { private get; set; }

        /// <summary>
        /// Swapped as a whole by the setter; GetHttpRequest reads it once per request so every
        /// header of one request comes from the same dictionary.
        /// </summary>
        private volatile IDictionary<string, string> _customAppHeaders = new Dictionary<string, string>();

        public IDictionary<string, string> CustomAppHeaders
        {
            get { return _customAppHeaders; }
            set { _customAppHeaders = value; }
        }

        private HttpRequestManager http_ = new HttpRequestManager();

        public async Task<GraphQLResponseStream> ExecuteAsync(GraphQLRequest graphQLRequest, MinimalMainThreadExecutor unusedMainThreadExecutor)
        {
            var httpRequest = GetHttpRequest(graphQLRequest);

            var bytes = await httpRequest.Content.ReadAsByteArrayAsync();
            // The body is read here only to record its length.
            graphQLRequest.size = Buffer.ByteLength(bytes);

            var stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                using (var httpResponse = await http_.SendAsync(httpRequest))
                {
                    // Taken when the response headers arrive, before the body is read, so latency
                    // excludes body transfer time.
                    var latency = stopWatch.Elapsed;
                    stopWatch.Reset();
                    var readBytes = await httpResponse.Content.ReadAsByteArrayAsync();
                    var result = Encoding.UTF8.GetString(readBytes);
                    // InitialResponse is assigned directly rather than posted, so its type stays
                    // unset and the stream already holds it before any callback is attached. The
                    // body text goes into data whatever the status code.
                    return new GraphQLResponseStream
                    {
                        InitialResponse = new GraphQLResponse {
                            data = result,
                            queryName = graphQLRequest.operationName,
                            size = Buffer.ByteLength(readBytes),
                            latency = (float)latency.TotalMilliseconds,
                        },
                    };
                }
            }
            catch (TaskCanceledException)
            {
                // A timeout surfaces as TaskCanceledException and is rethrown as a connectivity
                // error naming the operation; other failures propagate unchanged.
                throw new GraphQLConnectivityException("Timed out waiting for response for " + graphQLRequest.operationName);
            }
        }

        private HttpRequestMessage GetHttpRequest(GraphQLRequest graphQLRequest)
        {
            var acceptType = HttpHeaderConstants.APPLICATION_JSON;
            var contentTypeForMessage = HttpHeaderConstants.APPLICATION_X_WWW_FORM_URLENCODED;

            var customHeadersCopy = this._customAppHeaders;
            // Files switch the request to multipart form data: one part per file under its key and
            // filename, with the file's own content type.
            if (graphQLRequest.files != null && graphQLRequest.files.Count > 0)
            {
                var multiPartContent = new MultipartFormDataContent();
                var request = http_.CreateRequest(HttpMethod.Post, GetFullURL(graphQLRequest));
                foreach (var file in graphQLRequest.files)
                {
                    var content = new ByteArrayContent(file.bytes);
                    content.Headers.ContentType = MediaTypeHeaderValue.Parse(file.contentType);
                    multiPartContent.Add(content, file.key, file.filename);
                }
                request.Content = multiPartContent;

                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(acceptType));

                foreach (var customHeader in customHeadersCopy.Keys)
                {
                    request.Headers.TryAddWithoutValidation(customHeader, customHeadersCopy[customHeader]);
                }

                return request;
            }
            else
            {
                byte[] bytes = new byte[1];
                // This manager has no base address, so the URI is used as given and the request is
                // not null.
                var request = http_.CreateByteArrayRequest(HttpMethod.Post, GetFullURL(graphQLRequest), acceptType,
                    contentTypeForMessage, bytes);

                foreach (var customHeader in customHeadersCopy.Keys)
                {
                    request.Headers.TryAddWithoutValidation(customHeader, customHeadersCopy[customHeader]);
                }
                return request;
            }
        }

        private System.Uri GetFullURL(GraphQLRequest req)
        {
            // Example: with endpoint E, token "a b", docId "7" and variables {"x":1}, the URI is
            // E?access_token=a%20b&doc_id=7&variables=%7B%22x%22%3A1%7D. Empty docId or document
            // and null variables are left out. AccessToken must be set, since escaping a null
            // string throws.
            var sb = new StringBuilder(Endpoint + "?");

            sb.Append("access_token=" + System.Uri.EscapeDataString(AccessToken));
            if (string.IsNullOrEmpty(req.docId) == false)
            {
                sb.Append("&doc_id=" + System.Uri.EscapeDataString(req.docId));
            }

            if (string.IsNullOrEmpty(req.document) == false)
            {
                sb.Append("&doc=" + System.Uri.EscapeDataString(req.document));
            }

            if (req.variables != null)
            {
                sb.Append("&variables=" + System.Uri.EscapeDataString(JsonConvert.SerializeObject(req.variables)));
            }
            return new System.Uri(sb.ToString());
        }

        public void Dispose()
        {
        }
    }
}
