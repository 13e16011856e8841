/*
 * Operation base for mutations; SetData stores the input under the "data" parameter and replaces
 * any earlier value.
 */
using System;
using SolmeNex.GraphQL.ClientInterface;

namespace SolmeNex.GraphQL.Client
{
    public abstract class GraphQLMutationOperation : GraphQLOperationBase, IGraphQLOperation
    {
        public abstract UInt64 GetPersistedQueryID();

        public void SetData(object o)
        {
            _params["data"] = o;
        }
    }
}
