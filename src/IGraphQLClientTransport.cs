/*
 * Common shape of the plain HTTP and polling transports: run a request into a response stream,
 * with app headers settable between requests.
 */
namespace SolmeNex.GraphQL.Client
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    interface IGraphQLClientTransport : IDisposable
    {
        Task<GraphQLResponseStream> ExecuteAsync(GraphQLRequest request, MinimalMainThreadExecutor mainThreadExecutor);
        IDictionary<string, string> CustomAppHeaders { get; set; }
    }
}
