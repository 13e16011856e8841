/*
 * One file for a multipart upload: form field key, file name, bytes and media type.
 */
namespace SolmeNex.GraphQL.Client
{
    struct MultipartFile
    {
        public string key;
        public string filename;
        public byte[] bytes;
        public string contentType;
    }
}
