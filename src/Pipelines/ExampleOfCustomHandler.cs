using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    //This handler demonstates the simple minimum of what a Delegating courier
    //handler does to hook into the response stream.

    public class ExampleOfCustomHandler : DelegatingHandler
    {
        /// <summary>
        /// This handler passes every request and response through unchanged and shows only the
        /// minimum an override needs.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
