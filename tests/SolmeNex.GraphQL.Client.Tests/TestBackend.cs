/*
 * A local HTTP server for the client tests that records each incoming request and answers it with
 * whatever string the handler gives. The constructor picks a free loopback port, starts the
 * listener and launches the accept loop without awaiting it. Each request is queued in received
 * before the handler runs, so tests can count attempts even when the handler never finishes.
 * Dispose closes the listener, and that ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace SolmeNex.GraphQL.Client.Tests
{
    /// <summary>
    /// What one request brought: its index in arrival order, its URL query and its headers.
    /// </summary>
    public class ReceivedRequest
    {
        /// <summary>
        /// Taken from received.Count just before the request is queued, so the first request gets
        /// 0.
        /// </summary>
        public int index;
        public NameValueCollection query;
        public NameValueCollection headers;
    }

    /// <summary>
    /// A listener on 127.0.0.1 that answers every request with the body its handler returns.
    /// </summary>
    public sealed class TestBackend : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The handler may return a task that never completes; that request then stays open.
        /// </summary>
        private readonly Func<ReceivedRequest, Task<string>> handler;
        public readonly ConcurrentQueue<ReceivedRequest> received = new ConcurrentQueue<ReceivedRequest>();
        /// <summary>
        /// The URL clients send to. It has a /graphql path, while the listener prefix covers the
        /// whole host.
        /// </summary>
        public readonly string endpoint;

        public TestBackend(Func<ReceivedRequest, Task<string>> handler)
        {
            this.handler = handler;
            // Binding to port 0 lets the OS pick a free port, which is read and then released so
            // the HttpListener can use it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            endpoint = $"http://127.0.0.1:{port}/graphql";
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _ = AcceptLoop();
        }

        public TestBackend(string body) : this(request => Task.FromResult(body))
        {
        }

        private async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // This throws once Dispose has closed the listener, and returning then ends
                    // the loop.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                // Not awaited, so a held or slow answer does not block the next request from being
                // accepted.
                _ = Answer(context);
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            var request = new ReceivedRequest
            {
                index = received.Count,
                query = HttpUtility.ParseQueryString(context.Request.Url.Query),
                headers = context.Request.Headers,
            };
            // Queued before the handler is awaited, so requests that are never answered are still
            // counted.
            received.Enqueue(request);
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(await handler(request));
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                // Closing the response sends it and ends the exchange with the client.
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client gave up on this request and closed its connection.
            }
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync fail, which stops AcceptLoop.
            listener.Close();
        }
    }
}
