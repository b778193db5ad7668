/*
 * Link to a REST service as ApiClientManager.GetOrRegister reads it: a disabled link registers
 * nothing, otherwise the provider gets the link's ApiKey and BaseUrl.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    public class ApiLink
    {
        public bool Disabled { get; set; }
        public string ApiKey { get; set; }
        public string BaseUrl { get; set; }
    }
}
