namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// Marks a model that a response can be read into.
    /// </summary>
    public interface IGraphQLModel
    {
    }

    /// <summary>
    /// Marks a generated query or mutation operation.
    /// </summary>
    public interface IGraphQLOperation
    {
    }

    /// <summary>
    /// Marks a request that is sent as a query.
    /// </summary>
    public interface IQueryRequest
    {
    }

    /// <summary>
    /// Marks a request that is sent as a mutation.
    /// </summary>
    public interface IMutationRequest
    {
    }
}
