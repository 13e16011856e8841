using System.Collections.Generic;
using System.Threading.Tasks;

namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// What a caller needs to set up the client and send queries and mutations through it.
    /// </summary>
    public interface IGraphQLClient
    {
        void Initialize(string endpoint, string accessToken, Dictionary<string, string> customAppHeaders, IGraphQLClientEvents logger);

        /// <summary>
        /// Replaces the headers sent with every later request.
        /// </summary>
        void SetCustomAppHeaders(Dictionary<string, string> customAppHeaders);

        Task<TBackend> Query<TBackend>(IQueryRequest requestBase) where TBackend : class, IGraphQLModel;

        Task<TBackend> Mutate<TBackend>(IMutationRequest requestBase) where TBackend : class, IGraphQLModel;
    }
}
