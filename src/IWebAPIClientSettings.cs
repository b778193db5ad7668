/*
 * Connection settings: base path, writable API key and request path.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    public interface IWebAPIClientSettings
    {
        string BasePath { get; }
        string APIKey { get; set; }
        string PathAndQuery { get; }
    }
}
