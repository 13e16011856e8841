using System.Collections.Generic;

namespace SolmeNex.GraphQL.Client
{
    /// <summary>
    /// Parameters are kept sorted by key so the serialized variables come out in a stable order.
    /// </summary>
    public abstract class GraphQLOperationBase
    {
        public abstract List<string> GetVariableNames();

        public IDictionary<string, object> GetParams()
        {
            // Returns a new dictionary with input objects and enums converted; _params itself is
            // left unchanged.
            return GraphQLUtils.Convert4Json(_params);
        }

        // NOTE: Not using a dictionary just to guarantee ordering.
        protected SortedDictionary<string, object> _params = new SortedDictionary<string, object>();
    }
}
