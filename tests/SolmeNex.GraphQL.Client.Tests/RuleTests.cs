using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SolmeNex.GraphQL.ClientInterface;
using Xunit;

namespace SolmeNex.GraphQL.Client.Tests
{
    /// <summary>
    /// The rules and error paths that the client's jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ErrorMessageTakesExceptionThenDebugInfoThenMessageAndOnlyRateLimitCodeGetsSubtype()
        {
            var full = new GraphQLError { Message = "m", DebugInfo = "d", Exception = new GraphQLErrorException { Message = "e" }, Code = 1675004, FBTraceId = "T" };
            var rateLimited = ClientExtensions.CreateGraphQLRequestExceptionFromError(full);
            Assert.IsType<GraphQLRequestExceptionRateLimitExceeded>(rateLimited);
            Assert.Equal("e (error code: 1675004, trace ID: T)", rateLimited.Message);

            var debug = ClientExtensions.CreateGraphQLRequestExceptionFromError(new GraphQLError { Message = "m", DebugInfo = "d", Code = 1675005 });
            Assert.IsType<GraphQLRequestException>(debug);
            Assert.StartsWith("d ", debug.Message);
            Assert.Equal(default(GraphErrorCode), debug.graphErrorCode);

            var plain = ClientExtensions.CreateGraphQLRequestExceptionFromError(new GraphQLError { Message = "m" });
            Assert.Equal(0, plain.errorCode);
            Assert.Equal("m (error code: 0, trace ID: )", plain.Message);
        }

        public enum Color
        {
            Red,
            Green,
        }

        [Fact]
        public void Convert4JsonNamesEnumsExpandsInputObjectsAndListItemsButPassesArraysWhole()
        {
            var array = new[] { Color.Red };
            var converted = GraphQLUtils.Convert4Json(new Dictionary<string, object>
            {
                { "color", Color.Green },
                { "input", new PlainInput { name = "n" } },
                { "list", new List<object> { Color.Red, new PlainInput { name = "l" } } },
                { "array", array },
                { "none", null },
            });

            Assert.Equal("Green", converted["color"]);
            Assert.Equal("n", ((IDictionary<string, object>)converted["input"])["name"]);
            var list = (List<object>)converted["list"];
            Assert.Equal("Red", list[0]);
            Assert.Equal("l", ((IDictionary<string, object>)list[1])["name"]);
            Assert.Same(array, converted["array"]);
            Assert.Null(converted["none"]);
        }

        [Fact]
        public async Task MutationWithClientMutationIdIsTriedThreeTimesAfterConnectivityFailures()
        {
            var never = new TaskCompletionSource<string>();
            using (var backend = new TestBackend(request => never.Task))
            {
                var client = Caller.CreateClient(backend, new RecordingLogger());
                var request = new SetItemRequest("Ada");

                await Assert.ThrowsAnyAsync<GraphQLException>(() => Caller.Pump(client, client.Mutate<Item>(request)));

                Assert.Equal(3, backend.received.Count);
                Assert.Equal(3, request.attemptsPerformed);
            }
        }

        [Fact]
        public async Task MutationIsNotRetriedWithoutClientMutationIdOrAfterBackendError()
        {
            var never = new TaskCompletionSource<string>();
            using (var slow = new TestBackend(request => never.Task))
            using (var failing = new TestBackend("{\"errors\": [{\"message\": \"refused\", \"code\": 100}]}"))
            {
                var slowClient = Caller.CreateClient(slow, new RecordingLogger());
                await Assert.ThrowsAnyAsync<GraphQLException>(() => Caller.Pump(slowClient, slowClient.Mutate<Item>(new PlainSetItemRequest("Ada"))));
                Assert.Single(slow.received);

                var failingClient = Caller.CreateClient(failing, new RecordingLogger());
                await Assert.ThrowsAsync<GraphQLRequestException>(() => Caller.Pump(failingClient, failingClient.Mutate<Item>(new SetItemRequest("Ada"))));
                Assert.Single(failing.received);
            }
        }
    }
}
