namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// How a request is sent; a mutation in flight holds back the queue.
    /// </summary>
    public enum RequestType
    {
        query,
        mutation,
    }
}
