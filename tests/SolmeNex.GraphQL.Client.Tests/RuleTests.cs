/*
 * Tests three rules: how a GraphQL error becomes a request exception, how Convert4Json prepares
 * variables, and when a mutation is sent again. The mutation tests run a real client from
 * Caller.CreateClient against TestBackend and count the requests that reach it. A backend that
 * never answers stands in for a connectivity failure, and one that sends an errors body stands in
 * for a backend error.
 */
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
            // Exception.Message is chosen over DebugInfo and Message, and the text is then
            // followed by "(error code: N, trace ID: T)". Code 1675004 is the only code shown to
            // give the rate-limit subtype.
            var full = new GraphQLError { Message = "m", DebugInfo = "d", Exception = new GraphQLErrorException { Message = "e" }, Code = 1675004, FBTraceId = "T" };
            var rateLimited = ClientExtensions.CreateGraphQLRequestExceptionFromError(full);
            Assert.IsType<GraphQLRequestExceptionRateLimitExceeded>(rateLimited);
            Assert.Equal("e (error code: 1675004, trace ID: T)", rateLimited.Message);

            // With no Exception, DebugInfo is used. Code 1675005 gives the base type, and
            // graphErrorCode stays at its default.
            var debug = ClientExtensions.CreateGraphQLRequestExceptionFromError(new GraphQLError { Message = "m", DebugInfo = "d", Code = 1675005 });
            Assert.IsType<GraphQLRequestException>(debug);
            Assert.StartsWith("d ", debug.Message);
            Assert.Equal(default(GraphErrorCode), debug.graphErrorCode);

            // With only a Message, the code defaults to 0 and the trace ID part is still printed,
            // but empty.
            var plain = ClientExtensions.CreateGraphQLRequestExceptionFromError(new GraphQLError { Message = "m" });
            Assert.Equal(0, plain.errorCode);
            Assert.Equal("m (error code: 0, trace ID: )", plain.Message);
        }

        [Fact]
        public void Convert4JsonNamesEnumsExpandsInputObjectsAndListItemsButPassesArraysWhole()
        {
            var array = new[] { Shade.Light };
            // Enums become their names, input objects become dictionaries, items of a List<object>
            // are converted one by one, and null stays null.
            var converted = GraphQLUtils.Convert4Json(new Dictionary<string, object>
            {
                { "shade", Shade.Dark },
                { "input", new PlainInput { name = "n" } },
                { "list", new List<object> { Shade.Light, new PlainInput { name = "l" } } },
                { "array", array },
                { "none", null },
            });

            Assert.Equal("Dark", converted["shade"]);
            Assert.Equal("n", ((IDictionary<string, object>)converted["input"])["name"]);
            var list = (List<object>)converted["list"];
            Assert.Equal("Light", list[0]);
            Assert.Equal("l", ((IDictionary<string, object>)list[1])["name"]);
            // Assert.Same shows the array comes back as the same instance, so its Shade.Light item
            // is left unconverted.
            Assert.Same(array, converted["array"]);
            Assert.Null(converted["none"]);
        }

        [Fact]
        public async Task MutationWithClientMutationIdIsTriedThreeTimesAfterConnectivityFailures()
        {
            // This task never completes, so the backend holds every request open and each attempt
            // ends by timing out.
            var never = new TaskCompletionSource<string>();
            using (var backend = new TestBackend(request => never.Task))
            {
                var client = Caller.CreateClient(backend, new RecordingLogger());
                var request = new SetItemRequest("Ada");

                await Caller.AssertTimesOut(client, client.Mutate<Item>(request));

                // Each of the three attempts reached the backend, and the request counts the same
                // three in attemptsPerformed.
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
                // PlainSetItemRequest carries no client mutation id, so a timeout leads to no
                // further attempt.
                await Caller.AssertTimesOut(slowClient, slowClient.Mutate<Item>(new PlainSetItemRequest("Ada")));
                Assert.Single(slow.received);

                var failingClient = Caller.CreateClient(failing, new RecordingLogger());
                // SetItemRequest could be retried, but an errors body in the reply ends the
                // mutation after one request.
                await Assert.ThrowsAsync<GraphQLRequestException>(() => Caller.Pump(failingClient, failingClient.Mutate<Item>(new SetItemRequest("Ada"))));
                Assert.Single(failing.received);
            }
        }

        [Fact]
        public async Task MutationPerformedTwiceAndFailedTwiceIsCleanedUp()
        {
            // RunContinuationsAsynchronously keeps SetResult from running both handlers'
            // continuations inline on the test thread.
            var release = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (var backend = new TestBackend(async request => { await release.Task; return "{\"errors\": [{\"message\": \"refused\", \"code\": 100}]}"; }))
            {
                var client = Caller.CreateClient(backend, new RecordingLogger());
                var request = new SetItemRequest("Ada");
                Task<Item> task = client.Mutate<Item>(request);
                // Waits for the first request to arrive, so that the second one is sent while the
                // first is still unanswered.
                await Caller.Pump(client, () => backend.received.Count == 1, 2000);
                // A system callback sends the mutation a second time while the first is in flight.
                request.PerformRequest();
                await Caller.Pump(client, () => backend.received.Count == 2, 2000);
                // Releases both held requests at once, so both come back with the error body.
                release.SetResult(true);

                await Assert.ThrowsAsync<GraphQLRequestException>(() => Caller.Pump(client, task));
                // The condition is never true, so this just keeps pumping for 500 ms to let
                // cleanup finish after the failure.
                await Caller.Pump(client, () => false, 500);
                Assert.Equal(RequestState.ProcessingCleanupComplete, request.requestState);
            }
        }
    }
}
