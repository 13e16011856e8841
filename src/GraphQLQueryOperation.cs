/*
 * Operation base for queries that adds only the persisted query ID supplied by subclasses.
 */
using System;
using SolmeNex.GraphQL.ClientInterface;

namespace SolmeNex.GraphQL.Client
{
    public abstract class GraphQLQueryOperation : GraphQLOperationBase, IGraphQLOperation
    {
        public abstract UInt64 GetPersistedQueryID();

    }
}
