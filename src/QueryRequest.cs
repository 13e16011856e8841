/*
 * Wraps a query operation as a Request; performing it counts the attempt and raises
 * performRequestCalled for whoever sends it.
 */
using System;
using SolmeNex.GraphQL.ClientInterface;

#pragma warning disable 0067

namespace SolmeNex.GraphQL.Client
{
    public abstract class QueryRequest : Request, IQueryRequest
    {
        public readonly GraphQLQueryOperation query;

        public QueryRequest(GraphQLQueryOperation query, bool forceRequestWhenOffline = false) : base(forceRequestWhenOffline, RequestType.query)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }
            this.query = query;
        }

        public event Action<QueryRequest> performRequestCalled;

        public override void PerformRequest()
        {
            // The count rises even when no handler is subscribed.
            ++attemptsPerformed;
            performRequestCalled?.Invoke(this);
        }

        /// <summary>
        /// Queries never carry a client mutation id.
        /// </summary>
        public override bool SupportsClientMutationId()
        {
            return false;
        }

        public override IGraphQLOperation GetCodeGenInfo()
        {
            return query;
        }
    }
}
