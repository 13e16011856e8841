using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolmeNex.GraphQL.Client;
using SolmeNex.GraphQL.ClientInterface;

namespace SolmeNex.GraphQL.Client.Example
{
    /// <summary>
    /// Looks up one record by its id.
    /// </summary>
    public class RecordQuery : GraphQLQueryOperation
    {
        public RecordQuery(string id)
        {
            _params["id"] = id;
        }

        public override ulong GetPersistedQueryID()
        {
            return 1001;
        }

        public override List<string> GetVariableNames()
        {
            return new List<string> { "id" };
        }
    }

    /// <summary>
    /// Stores one record; its input goes under "data".
    /// </summary>
    public class SetRecordMutation : GraphQLMutationOperation
    {
        public override ulong GetPersistedQueryID()
        {
            return 1002;
        }

        public override List<string> GetVariableNames()
        {
            return new List<string> { "data" };
        }
    }

    public class RecordInput : IGraphQLInputSupportsClientMutationId
    {
        public string id;
        public string name;

        public string ClientMutationId { get; set; }

        public IDictionary<string, object> GetParams()
        {
            return new Dictionary<string, object> { { "id", id }, { "name", name }, { "client_mutation_id", ClientMutationId } };
        }
    }

    public class GetRecordRequest : QueryRequest
    {
        public GetRecordRequest(string id) : base(new RecordQuery(id))
        {
        }
    }

    public class SetRecordRequest : MutationRequest<RecordInput>
    {
        public SetRecordRequest(RecordInput input) : base(new SetRecordMutation(), input)
        {
        }
    }

    public class Record : GraphQLModel
    {
        [JsonProperty("id")]
        public string id;

        [JsonProperty("name")]
        public string name;
    }

    public class RecordPayload : GraphQLModel
    {
        [JsonProperty("record")]
        public Record record;

        [JsonProperty("client_mutation_id")]
        public string clientMutationId;
    }

    /// <summary>
    /// Writes what the client reports to the console.
    /// </summary>
    public class ConsoleEvents : IGraphQLClientEvents
    {
        public void LogVerbose(string message) { Console.WriteLine("verbose: " + message); }
        public void LogInfo(Exception exception) { Console.WriteLine("info: " + exception.Message); }
        public void LogError(Exception exception) { Console.WriteLine("error: " + exception); }
        public void LogError(string message) { Console.WriteLine("error: " + message); }
        public void OnRequestSucceeded(Request request) { Console.WriteLine($"succeeded: {request.GetType().Name}"); }
        public void OnRequestFailed(Request request) { Console.WriteLine($"failed: {request.GetType().Name}"); }
    }

    public static class Program
    {
        /// <summary>
        /// example ENDPOINT set ID NAME | example ENDPOINT get ID
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] == "set" && args.Length < 4) || (args[1] != "set" && args[1] != "get"))
            {
                Console.WriteLine("usage: example ENDPOINT set ID NAME | example ENDPOINT get ID");
                return 2;
            }

            var client = new GraphQLClient();
            ((IGraphQLClient)client).Initialize(args[0], "example-token", new Dictionary<string, string> { { "X-Example-Client", "example/1.0" } }, new ConsoleEvents());
            client.SetApplicationOnline();

            Task<RecordPayload> task = args[1] == "set"
                ? client.Mutate<RecordPayload>(new SetRecordRequest(new RecordInput { id = args[2], name = args[3] }))
                : client.Query<RecordPayload>(new GetRecordRequest(args[2]));

            while (!task.IsCompleted)
            {
                client.Update(0.016f);
                Thread.Sleep(16);
            }

            if (task.IsFaulted)
            {
                Exception e = task.Exception.InnerException;
                Console.WriteLine($"{e.GetType().Name}: {e.Message}");
                return 1;
            }
            RecordPayload payload = task.Result;
            Console.WriteLine($"record: id={payload.record.id} name={payload.record.name} client_mutation_id={payload.clientMutationId ?? "(none)"}");
            return 0;
        }
    }
}
