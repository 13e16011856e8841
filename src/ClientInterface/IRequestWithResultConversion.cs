using System.Threading.Tasks;

namespace SolmeNex.GraphQL.ClientInterface
{
    /// <summary>
    /// A request that turns the backend model it receives into the model its caller wants.
    /// </summary>
    public interface IRequestWithResultConversion<TBackend, TFrontend>
    {
        Task<TFrontend> ConvertResponseModel(TBackend backendModel);
    }
}
