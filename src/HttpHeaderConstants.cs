/*
 * Holds the media type strings used for the Accept and Content-Type headers of outgoing requests.
 */
namespace SolmeNex.GraphQL.Client
{
    static class HttpHeaderConstants
    {
        public static readonly string APPLICATION_JSON = "application/json";
        public static readonly string APPLICATION_X_WWW_FORM_URLENCODED = "application/x-www-form-urlencoded";
    }
}
