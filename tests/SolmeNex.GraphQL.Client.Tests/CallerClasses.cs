using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolmeNex.GraphQL.ClientInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolmeNex.GraphQL.Client.Tests
{
    /// <summary>
    /// The caller's generated classes, as short as the tests allow.
    /// </summary>
    public class ItemQuery : GraphQLQueryOperation
    {
        public ItemQuery(string id)
        {
            _params["id"] = id;
        }

        public override ulong GetPersistedQueryID()
        {
            return 4242;
        }

        public override List<string> GetVariableNames()
        {
            return new List<string> { "id" };
        }
    }

    public class ItemRequest : QueryRequest
    {
        public ItemRequest(string id, bool forceRequestWhenOffline = false) : base(new ItemQuery(id), forceRequestWhenOffline)
        {
        }
    }

    public class Item : GraphQLModel
    {
        [JsonProperty("id")]
        public string id;

        [JsonProperty("name")]
        public string name;
    }

    /// <summary>
    /// Records what the client tells its caller.
    /// </summary>
    public class RecordingLogger : IGraphQLClientEvents
    {
        public readonly ConcurrentQueue<string> verbose = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<Request> succeeded = new ConcurrentQueue<Request>();
        public readonly ConcurrentQueue<Request> failed = new ConcurrentQueue<Request>();

        public void LogVerbose(string message) { verbose.Enqueue(message); }
        public void LogInfo(Exception exception) { }
        public void LogError(Exception exception) { }
        public void LogError(string message) { }
        public void OnRequestSucceeded(Request request) { succeeded.Enqueue(request); }
        public void OnRequestFailed(Request request) { failed.Enqueue(request); }
    }

    public static class Caller
    {
        /// <summary>
        /// One value for the whole suite: HttpRequestManager keeps the first for the process.
        /// </summary>
        public const int MinRequestTimeoutMs = 500;

        public static GraphQLClient CreateClient(TestBackend backend, RecordingLogger logger, bool online = true)
        {
            var client = new GraphQLClient(MinRequestTimeoutMs);
            ((IGraphQLClient)client).Initialize(backend.endpoint, "token-1", new Dictionary<string, string> { { "X-App", "one" } }, logger);
            if (online)
            {
                client.SetApplicationOnline();
            }
            return client;
        }

        /// <summary>
        /// Calls Update each frame until the task ends, for at most 8 seconds.
        /// </summary>
        public static async Task<T> Pump<T>(GraphQLClient client, Task<T> task, int maxMs = 8000)
        {
            var watch = Stopwatch.StartNew();
            while (!task.IsCompleted && watch.ElapsedMilliseconds < maxMs)
            {
                client.Update(0.016f);
                await Task.Delay(10);
            }
            Assert.True(task.IsCompleted, "the request did not end in time");
            return await task;
        }
    }
}
