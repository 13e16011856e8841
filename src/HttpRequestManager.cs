/*
 * Sends HTTP requests through one HttpClient shared by every instance, and decides once per
 * process whether connections should avoid IPv6. Static settings (query timeout, connection limit,
 * default request timeout, forced IPv6) sit beside the shared client, while each instance holds
 * only a session config with an optional base address. Before every send, SendAsyncInternal runs
 * the IPv6 probe if it is undecided. When IPv4 is forced or IPv6 is required, it installs BindTo
 * on the target's service point to pick the local address family. A failed send resets the probe
 * so the next request tests again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace SolmeNex.GraphQL.Client
{
    class HttpRequestManager
    {
        /// <summary>
        /// The 30-second default applies until SetQueryTimeout is called; the value becomes the
        /// shared client's Timeout.
        /// </summary>
        static TimeSpan _queryTimeout = TimeSpan.FromSeconds(30);
        static bool _queryTimeoutConfigured = false;

        /// <summary>
        /// Shared by all instances; created by CreateHttpClient or replaced by the handler
        /// constructor.
        /// </summary>
        protected static HttpClient _httpClient;

        /// <summary>
        /// Set the query timeout for all http clients
        /// This can only be done once, if a call is to be made after the first http call, then a exception will be thrown
        /// </summary>
        /// <param name="timeout">the timeout span for http requests</param>
        public static void SetQueryTimeout(TimeSpan timeout)
        {
            // Once configured, repeating the same timeout is accepted and a different one throws,
            // whether or not a request has been sent.
            if (_queryTimeoutConfigured)
            {
                if (_queryTimeout != timeout)
                {
                    throw new System.InvalidOperationException("Query timeout was already set to "+ _queryTimeout.ToString()+"; cannot reconfigure to "+timeout.ToString()+".");
                }
            }
            else
            {
                _queryTimeoutConfigured = true;
                _queryTimeout = timeout;
                // Applies the value to a client that already exists, since CreateHttpClient reads
                // it only at creation.
                if (_httpClient != null)
                {
                    _httpClient.Timeout = timeout;
                }
            }
        }

        // Create the HttpClient, if necessary.
        private static void CreateHttpClient()
        {
            if (_httpClient == null)
            {
                // A new client means the IPv6 decision is made again on the next request.
                ResetFastFallback();

                var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = true,
                    UseProxy = false,
                };

                // The client must be assigned before UpdateGlobalConfig runs, because that method
                // calls back into CreateHttpClient, which then sees a non-null client and returns
                // instead of recursing.
                _httpClient = new HttpClient(handler);
                _httpClient.Timeout = _queryTimeout;

                // Set default keepalive configuration
                UpdateGlobalConfig(_globalConfig);

                // A callback already installed elsewhere is left in place; otherwise certificates
                // are accepted only when the TLS check reports no policy errors.
                if (System.Net.ServicePointManager.ServerCertificateValidationCallback == null)
                {
                    System.Net.ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(MyCertHandler);
                }

                // Request bodies are sent immediately instead of first waiting for a 100 Continue
                // reply.
                System.Net.ServicePointManager.Expect100Continue = false;
            }
        }

        // Certificate handler callback.
        private static bool MyCertHandler(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors error)
        {
            return error == SslPolicyErrors.None;
        }

        public struct GlobalConfig
        {
            public int connectionLimit;
            public TimeSpan defaultRequestTimeout;

            /// <summary>
            /// When true, BindTo throws for IPv4 remote endpoints and ConsiderFastFallback installs
            /// BindTo for every URI.
            /// </summary>
            public bool forceIPV6;

            public static readonly GlobalConfig DEFAULT = new GlobalConfig()
            {
                connectionLimit = 30,
                defaultRequestTimeout = TimeSpan.FromSeconds(60),

                forceIPV6 = false,
            };
        }

        public struct SessionConfig
        {
            public Uri baseAddress;
            public TimeSpan requestTimeout;

            /// <summary>
            /// An infinite requestTimeout means "use the global default"; UpdateSessionConfig
            /// replaces it with defaultRequestTimeout.
            /// </summary>
            public static readonly SessionConfig DEFAULT = new SessionConfig()
            {
                baseAddress = null,
                requestTimeout = System.Threading.Timeout.InfiniteTimeSpan
            };
        }

        private static GlobalConfig _globalConfig = GlobalConfig.DEFAULT;
        static public void UpdateGlobalConfig(GlobalConfig config)
        {
            CreateHttpClient();

            // At least two connections are allowed: a limit of 0 or 1 becomes 2, while the default
            // 30 stays 30. The limit goes to ServicePointManager and so applies process-wide.
            config.connectionLimit = Math.Max(config.connectionLimit, 2);
            System.Net.ServicePointManager.DefaultConnectionLimit = config.connectionLimit;

            _globalConfig = config;
        }

        private SessionConfig _sessionConfig = SessionConfig.DEFAULT;
        public SessionConfig sessionConfig
        {
            get
            {
                return _sessionConfig;
            }
        }

        public static GlobalConfig globalConfig
        {
            get
            {
                return _globalConfig;
            }
        }

        public HttpRequestManager()
        {
            UpdateSessionConfig(SessionConfig.DEFAULT);
        }

        public HttpRequestManager(SessionConfig config)
        {
            UpdateSessionConfig(config);
        }

        public HttpRequestManager(HttpMessageHandler handler)
        {
            UpdateSessionConfig(SessionConfig.DEFAULT);
            // Replaces the static client, so every instance, including ones created earlier, sends
            // through this handler from then on.
            _httpClient = new HttpClient(handler);
        }

        public void UpdateSessionConfig(SessionConfig config)
        {
            CreateHttpClient();

            // Example: DEFAULT's infinite timeout becomes the global 60 seconds, while an explicit
            // 10 seconds is kept.
            if (config.requestTimeout.CompareTo(System.Threading.Timeout.InfiniteTimeSpan) == 0)
                config.requestTimeout = _globalConfig.defaultRequestTimeout;

            _sessionConfig = config;
        }

        /// <summary>
        /// NEEDS_CHECK and CHECKING mean undecided; IPV4 makes BindTo throw for IPv6 remotes;
        /// ERROR_DNS and the NOT_REQUIRED states leave binding alone unless IPv6 is forced.
        /// </summary>
        public enum fastFallbackState
        {
            NEEDS_CHECK,
            CHECKING,
            NOT_REQUIRED_IPV6_OK,
            NOT_REQUIRED_DNS_ONLY_IPV4,
            NOT_REQUIRED_DNS_ONLY_IPV6,
            NOT_REQUIRED_NO_IPV6,
            IPV4,
            ERROR_DNS,
        }

        private const string FAST_FALLBACK_TEST_HOST = "graph.facebook.com";
        private const int FAST_FALLBACK_TEST_PORT = 443;
        /// <summary>
        /// An IPv6 connect must finish within 200 ms for IPv6 to be treated as usable.
        /// </summary>
        private const int FAST_FALLBACK_TEST_THRESHOLD_MS = 200;
        private const int FAST_FALLBACK_TEST_WAIT_INTERVAL_MS = 200;

        private static fastFallbackState fastFallback = fastFallbackState.NEEDS_CHECK;
        public static fastFallbackState currentFastFallbackState
        {
            get
            {
                return fastFallback;
            }
        }

        private static IPEndPoint anyIPv4 = new IPEndPoint(IPAddress.Any, 0);
        private static IPEndPoint anyIPv6 = new IPEndPoint(IPAddress.IPv6Any, 0);

        private static void ResetFastFallback()
        {
            // A check in progress is not interrupted; it will write its own result.
            if (fastFallback != fastFallbackState.CHECKING)
            {
                // Next request will perform the fast fallback check again.
                fastFallback = fastFallbackState.NEEDS_CHECK;
            }
        }

        /// <summary>
        /// Fire-and-forget entry point for the probe.
        /// </summary>
        public static async void CheckFastFallbackNoWait()
        {
            await CheckFastFallbackAsync();
        }

        public static async Task CheckFastFallbackAsync()
        {
            // Concurrent callers wait here in 200 ms steps until the running check finishes, then
            // return with its result instead of probing again.
            while (fastFallback == fastFallbackState.CHECKING)
            {
                await Task.Delay(FAST_FALLBACK_TEST_WAIT_INTERVAL_MS);
            }
            if (fastFallback != fastFallbackState.NEEDS_CHECK)
            {
                return;
            }

            fastFallback = fastFallbackState.CHECKING;

            IPAddress ipv4 = null;
            IPAddress ipv6 = null;
            try
            {
                // DNS errors are swallowed and leave both addresses null, which is recorded as
                // ERROR_DNS; only the first address of each family is kept.
                var addresses = await Dns.GetHostAddressesAsync(FAST_FALLBACK_TEST_HOST);
                foreach (var ip in addresses)
                {
                    if (ipv4 == null && ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipv4 = ip;
                    }
                    else if (ipv6 == null && ip.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        ipv6 = ip;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore.
            }

            if (ipv4 == null && ipv6 == null)
            {
                fastFallback = fastFallbackState.ERROR_DNS;
            }
            else if (ipv4 != null && ipv6 != null)
            {
                // Test if IPv6 works.
                try
                {
                        // An IPv6 connection is tried only when DNS offers both families; with one
                        // family there is nothing to fall back between.
                        using (var socket = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.IP))
                        {
                            var connectResult = socket.BeginConnect(ipv6, FAST_FALLBACK_TEST_PORT, null, socket);
                            // Written by the connect callback. If it is still CHECKING after the
                            // wait, the connect either succeeded or had not finished within the
                            // threshold.
                            var probeState = fastFallbackState.CHECKING;
                            // Wait for connection to complete before calling EndSend or EndReceive
                            await Task.WhenAny(
                                Task.Delay(FAST_FALLBACK_TEST_THRESHOLD_MS),
                                Task.Factory.FromAsync(connectResult, a => {
                                    try
                                    {
                                       ((Socket)a.AsyncState)?.EndConnect(a);
                                    }
                                    catch (SocketException error)
                                    {
                                        // An unreachable IPv6 network means no IPv6 route, so no
                                        // special binding is needed; any other connect error
                                        // forces IPv4.
                                        if (error.SocketErrorCode == SocketError.NetworkUnreachable)
                                        {
                                            probeState = fastFallbackState.NOT_REQUIRED_NO_IPV6;
                                        }
                                        else
                                        {
                                            probeState = fastFallbackState.IPV4;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        probeState = fastFallbackState.IPV4;
                                    }
                                })
                            );
                            // Example: a connect refused after 50 ms gives IPV4 from the callback.
                            // A connect that completes in 80 ms leaves probeState unset and
                            // Connected true, giving NOT_REQUIRED_IPV6_OK. One still pending at
                            // 200 ms gives IPV4.
                            if (probeState != fastFallbackState.CHECKING)
                            {
                                fastFallback = probeState;
                            }
                            else if (socket.Connected)
                            {
                                fastFallback = fastFallbackState.NOT_REQUIRED_IPV6_OK;
                            }
                            else
                            {
                                fastFallback = fastFallbackState.IPV4;
                            }
                        }
                }
                catch (Exception)
                {
                    // Any failure creating or starting the socket also forces IPv4.
                    fastFallback = fastFallbackState.IPV4;
                }
            }
            else if (ipv4 != null)
            {
                fastFallback = fastFallbackState.NOT_REQUIRED_DNS_ONLY_IPV4;
            }
            else if (ipv6 != null)
            {
                fastFallback = fastFallbackState.NOT_REQUIRED_DNS_ONLY_IPV6;
            }
        }


        /// <summary>
        /// Installed as a service point's bind delegate. It reads the current fallback state on
        /// each call, so a later state change takes effect without reinstalling it. It returns the
        /// local any-address of the family to use, or throws for a remote address of the family
        /// being avoided.
        /// </summary>
        private static IPEndPoint BindTo(ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount)
        {
            if (_globalConfig.forceIPV6)
            {
                if (AddressFamily.InterNetwork == remoteEndPoint.AddressFamily)
                {
                    throw new System.InvalidOperationException("Forcing IPv6");
                }
                return anyIPv6;
            }

            if (AddressFamily.InterNetworkV6 == remoteEndPoint.AddressFamily)
            {
                // Default IPv6
                if (fastFallback == fastFallbackState.IPV4)
                {
                    throw new System.InvalidOperationException("Forcing IPv4");
                }
                return anyIPv6;
            }

            return anyIPv4;
        }

        /// <summary>
        /// True once the probe has reached any final state, including ERROR_DNS.
        /// </summary>
        static public bool fastFallbackChecked
        {
            get
            {
                switch (fastFallback)
                {
                    case fastFallbackState.NEEDS_CHECK:
                    case fastFallbackState.CHECKING:
                        return false;
                    default:
                        return true;
                }
            }
        }

        static public void ConsiderFastFallback(Uri uri)
        {
            // Only these two cases need custom binding; otherwise the service point's default
            // binding is left as is.
            if (fastFallback == fastFallbackState.IPV4 || _globalConfig.forceIPV6)
            {
                ServicePointManager.FindServicePoint(uri).BindIPEndPointDelegate = new BindIPEndPoint(BindTo);
            }
        }

        static public async Task CheckAndConsiderFastFallbackAsync(Uri uri)
        {
            await CheckFastFallbackAsync();
            ConsiderFastFallback(uri);
        }

        public HttpRequestMessage CreateRequest(HttpMethod method, Uri uri)
        {
            Uri absoluteUri;
            // Without a base address the URI is used as given. With one, a relative URI is
            // resolved against it, and null is returned if the two cannot be combined.
            if (this._sessionConfig.baseAddress == null)
            {
                absoluteUri = uri;
            }
            else
            {
                if (!Uri.TryCreate(this._sessionConfig.baseAddress, uri, out absoluteUri))
                {
                    return null;
                }
            }
            var request = new HttpRequestMessage(method, absoluteUri);
            // Asks the server to close the connection after this response, so connections are not
            // kept alive for reuse.
            request.Headers.Connection.Add("close");
            return request;
        }

        public HttpRequestMessage CreateByteArrayRequest(HttpMethod method, Uri uri, string accept, string contentType, byte[] content)
        {
            if (content == null)
            {
                return null;
            }

            var request = CreateRequest(method, uri);
            if (request == null)
            {
                return null;
            }

            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));

            // An empty array gives a request with no body; null content or an unbuildable URI
            // gives null.
            if (content.Length > 0)
            {
                request.Content = new ByteArrayContent(content);
                request.Content.Headers.ContentLength = content.Length;
                request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            }

            return request;
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            return SendAsyncInternal(request);
        }

        private async Task<HttpResponseMessage> SendAsyncInternal(HttpRequestMessage request)
        {
            try
            {
                // Cheap after the first call, because the probe returns at once when already
                // decided. It must run before the send so the bind delegate is in place for the
                // connection.
                await CheckAndConsiderFastFallbackAsync(request.RequestUri);
                // Returns once headers arrive; the body is still to be read, and the caller owns
                // the response and must dispose it.
                return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            }
            catch (Exception)
            {
                // Any send failure, including a timeout, schedules a new IPv6 probe before
                // rethrowing.
                ResetFastFallback();
                throw;
            }
        }

        public Task<HttpResponseMessage> OpenPersistentStream(HttpRequestMessage request)
        {
            return SendAsyncInternal(request);
        }

        // Last parameter is the reason phrase (i.e. the suffix of the status line like "Not Found" for a 404)
        public delegate void ByteArrayResultCallback(byte[] result, HttpStatusCode statusCode,
            string reasonPhrase, Exception exception);

        /// <summary>
        /// Timeouts and connection failures are reported through the callback rather than thrown: a
        /// timeout becomes 408 and a connection-level failure 502, each with a null result. With a
        /// null callback nothing is sent.
        /// </summary>
        public async void SendAsyncReceiveByteArray(HttpRequestMessage request, ByteArrayResultCallback callback)
        {
            if (callback == null)
            {
                return;
            }

            var responseTask = SendAsync(request);

            HttpResponseMessage response = null;

            try
            {
                byte[] result = null;

                try
                {
                    response = await responseTask;
                }
                // A TaskCanceledException will be thrown if the request times out
                catch (TaskCanceledException e)
                {
                    callback(null, HttpStatusCode.RequestTimeout, e.Message, e);
                    return;
                }
                // HttpRequestException is thrown in the event of a TCP-level error when the HttpResponseMessage is obtained and validated.
                catch (HttpRequestException e)
                {
                    callback(null, HttpStatusCode.BadGateway, e.Message, e);
                    return;
                }

                HttpStatusCode statusCode = response.StatusCode;
                string reasonPhrase = response.ReasonPhrase;
                // Null for a request that completed normally; only a failed body read below
                // replaces it.
                Exception exception = responseTask.Exception;

                // For a non-success status the body is not read, and the callback gets a null
                // result with the real status and reason.
                if (response.IsSuccessStatusCode)
                {
                    var resultTask = response.Content.ReadAsByteArrayAsync();
                    try
                    {
                        result = await resultTask;
                    }
                    catch (Exception)
                    {
                        // A failed read is handed to the callback by the check below.
                    }

                    if (resultTask.IsCanceled || resultTask.IsFaulted)
                    {
                        result = null;
                        exception = resultTask.Exception;
                    }
                }

                callback(result, statusCode, reasonPhrase, exception);
            }
            finally
            {
                // Disposed after the callback has run; on the early timeout and connection-failure
                // returns no response exists.
                if (response != null)
                {
                    response.Dispose();
                }
            }
        }
    }
}
