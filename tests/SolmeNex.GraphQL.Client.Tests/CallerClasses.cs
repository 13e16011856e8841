using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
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

    /// <summary>
    /// Converts the item it receives to its name in capitals.
    /// </summary>
    public class ConvertingItemRequest : ItemRequest, IRequestWithResultConversion<Item, string>
    {
        public ConvertingItemRequest(string id) : base(id)
        {
        }

        public Task<string> ConvertResponseModel(Item backendModel)
        {
            return Task.FromResult(backendModel.name.ToUpperInvariant());
        }
    }

    [ExclusiveFetchRequest]
    public class ExclusiveItemRequest : ItemRequest
    {
        public ExclusiveItemRequest(string id) : base(id)
        {
        }
    }

    /// <summary>
    /// Asks for 100 ms, which a client with a higher minimum raises to it.
    /// </summary>
    public class QuickTimeoutItemRequest : ItemRequest
    {
        public QuickTimeoutItemRequest(string id) : base(id)
        {
        }

        public override int GetTimeoutMs()
        {
            return 100;
        }
    }

    public class SetItemMutation : GraphQLMutationOperation
    {
        public override ulong GetPersistedQueryID()
        {
            return 5151;
        }

        public override List<string> GetVariableNames()
        {
            return new List<string> { "data" };
        }
    }

    public class ItemInput : IGraphQLInputSupportsClientMutationId
    {
        public string name;

        public string ClientMutationId { get; set; }

        public IDictionary<string, object> GetParams()
        {
            return new Dictionary<string, object> { { "name", name }, { "client_mutation_id", ClientMutationId } };
        }
    }

    public class PlainInput : IGraphQLInputObject
    {
        public string name;

        public IDictionary<string, object> GetParams()
        {
            return new Dictionary<string, object> { { "name", name } };
        }
    }

    public class SetItemRequest : MutationRequest<ItemInput>, IRequestWithResultConversion<Item, string>
    {
        public SetItemRequest(string name) : base(new SetItemMutation(), new ItemInput { name = name })
        {
        }

        public Task<string> ConvertResponseModel(Item backendModel)
        {
            return Task.FromResult(backendModel.name.ToUpperInvariant());
        }
    }

    public class PlainSetItemRequest : MutationRequest<PlainInput>
    {
        public PlainSetItemRequest(string name) : base(new SetItemMutation(), new PlainInput { name = name })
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
        /// The test host blocks pool threads of its own; with few cores the client's timers and
        /// continuations would otherwise wait for the pool to grow.
        /// </summary>
        static Caller()
        {
            ThreadPool.SetMinThreads(16, 16);
        }

        /// <summary>
        /// One value for the whole suite: HttpRequestManager keeps the first for the process.
        /// </summary>
        public const int MinRequestTimeoutMs = 1000;

        public const string ItemJson = "{\"data\": {\"id\": \"7\", \"name\": \"Ada\"}}";

        public static GraphQLClient CreateClient(TestBackend backend, RecordingLogger logger, bool online = true, int minRequestTimeoutMs = MinRequestTimeoutMs)
        {
            var client = new GraphQLClient(minRequestTimeoutMs);
            ((IGraphQLClient)client).Initialize(backend.endpoint, "token-1", new Dictionary<string, string> { { "X-App", "one" } }, logger);
            if (online)
            {
                client.SetApplicationOnline();
            }
            return client;
        }

        /// <summary>
        /// Calls Update each frame until done is true or maxMs have passed.
        /// </summary>
        public static async Task Pump(GraphQLClient client, Func<bool> done, int maxMs)
        {
            var watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < maxMs)
            {
                client.Update(0.016f);
                await Task.Delay(10);
            }
        }

        /// <summary>
        /// Calls Update each frame until the task ends, for at most 8 seconds.
        /// </summary>
        public static async Task<T> Pump<T>(GraphQLClient client, Task<T> task)
        {
            await Pump(client, () => task.IsCompleted, 8000);
            Assert.True(task.IsCompleted, "the request did not end in time");
            return await task;
        }

        /// <summary>
        /// Pumps the task to its end and checks that it timed out: the client's own timer gives a
        /// TimeoutException, the HTTP timeout, which the client sets to the same minimum, the
        /// library's connectivity GraphQLException (wrapped on the query path). Either may fire first.
        /// </summary>
        public static async Task AssertTimesOut<T>(GraphQLClient client, Task<T> task)
        {
            var exception = await Record.ExceptionAsync(() => Pump(client, task));
            if (exception is AggregateException aggregate)
            {
                exception = aggregate.InnerException;
            }
            Assert.True(exception is TimeoutException || exception is GraphQLException, "not a timeout: " + exception);
        }
    }
}
