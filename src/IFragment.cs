namespace SolmeNex.GraphQL.Client
{
    using Newtonsoft.Json;

    public interface IFragment
    {
        /// <summary>
        /// Receives the JSON token that nested fragments are built from.
        /// </summary>
        void CovertNestedFragments(Newtonsoft.Json.Linq.JToken json);

        /// <summary>
        /// The nested fragments that are merged into one JSON object on write.
        /// </summary>
        System.Collections.Generic.IEnumerable<GraphQLModel> GetNestedFragments();
    }
}
