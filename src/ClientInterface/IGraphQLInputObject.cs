using System.Collections.Generic;

namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// An input object that is sent as the dictionary of its fields.
    /// </summary>
    public interface IGraphQLInputObject
    {
        IDictionary<string, object> GetParams();
    }

    /// <summary>
    /// An input object that carries the client mutation id of its request, which lets a mutation
    /// be retried safely.
    /// </summary>
    public interface IGraphQLInputSupportsClientMutationId : IGraphQLInputObject
    {
        string ClientMutationId { get; set; }
    }
}
