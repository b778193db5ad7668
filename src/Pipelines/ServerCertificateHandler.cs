using System.Net.Http;
using System.Net.Security;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    //This can be used for attaching certificates for HTTP client instance manually
    public class ServerCertificateHandler : HttpClientHandler
    {
        public ServerCertificateHandler()
        {
            // A certificate is accepted only when SSL policy validation reports no errors.
            ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };
        }
    }
}
