// A stand-in for the GraphQL back end, which can't be had here: a small HttpListener server that
// answers the requests HttpTransport sends from a record store kept in memory. It is not the real
// server and knows no documents; it serves only to run the example.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace SolmeNex.GraphQL.Client.Stubs.Backend
{
    public static class Program
    {
        private static readonly HashSet<string> StandardHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Host", "Accept", "Connection", "Content-Type", "Content-Length", "Accept-Encoding", "User-Agent", "Expect",
        };

        private static readonly Dictionary<string, JsonObject> records = new Dictionary<string, JsonObject>();

        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "8080";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Stand-in back end (not the real server) listening on http://127.0.0.1:{port}/ until stopped");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(Answer(context.Request).ToJsonString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Computes the answer to one request from its URL and the record store.
        /// </summary>
        private static JsonObject Answer(HttpListenerRequest request)
        {
            var query = HttpUtility.ParseQueryString(request.Url.Query);
            var variables = string.IsNullOrEmpty(query["variables"]) ? new JsonObject() : JsonNode.Parse(query["variables"]).AsObject();
            var customHeaders = request.Headers.AllKeys.Where(name => !StandardHeaders.Contains(name)).Select(name => $"{name}: {request.Headers[name]}");
            Console.WriteLine($"{request.HttpMethod} doc_id={query["doc_id"]} variables={variables.ToJsonString()} headers=[{string.Join(", ", customHeaders)}]");

            if (string.IsNullOrEmpty(query["access_token"]))
            {
                return new JsonObject { ["error"] = Error("An access token is required to request this resource.", 190) };
            }

            if (variables["data"] is JsonObject data)
            {
                var clientMutationId = data["client_mutation_id"]?.DeepClone();
                var record = (JsonObject)data.DeepClone();
                record.Remove("client_mutation_id");
                records[record["id"]?.ToString() ?? string.Empty] = record;
                return new JsonObject
                {
                    ["data"] = new JsonObject { ["record"] = record.DeepClone(), ["client_mutation_id"] = clientMutationId },
                };
            }

            string id = variables["id"]?.ToString() ?? string.Empty;
            if (!records.TryGetValue(id, out var found))
            {
                return new JsonObject { ["errors"] = new JsonArray(Error($"No record with id {id}", 100)) };
            }
            return new JsonObject { ["data"] = new JsonObject { ["record"] = found.DeepClone() } };
        }

        private static JsonObject Error(string message, int code)
        {
            return new JsonObject
            {
                ["message"] = message,
                ["code"] = code,
                ["fbtrace_id"] = Guid.NewGuid().ToString("N").Substring(0, 11),
            };
        }
    }
}
