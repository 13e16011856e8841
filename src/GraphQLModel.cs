/*
 * Base for generated models that gives them protected shortcuts to GraphQLUtils' enum conversion,
 * which maps unrecognised names to the enum's unknown member.
 */
using System.Collections.Generic;
using SolmeNex.GraphQL.ClientInterface;
using Newtonsoft.Json;

namespace SolmeNex.GraphQL.Client
{
    public abstract class GraphQLModel : IGraphQLModel
    {
        private const string UNKNOWN_ENUM_VALUE = "__UnknownValue";

        protected T ConvertString2Enum<T>(string str)
        {
            return GraphQLUtils.ConvertString2Enum<T>(str);
        }

        protected List<T> ConvertString2Enum<T>(List<string> strList)
        {
            return GraphQLUtils.ConvertString2Enum<T>(strList);
        }
    }
}
