/*
 * Terminal handler that never calls an inner handler. It answers every request with 200 OK and a
 * body that is a byte copy of the request body, without the request's content headers.
 */
namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    public class EchoClientHandler : DelegatingHandler
    {

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token is only checked before the work starts, and the copy runs synchronously on
            // a pool thread.
            return Task<HttpResponseMessage>.Factory.StartNew(() =>
            {
                // copying the content into
                var contentStream = new MemoryStream();
                // Requires request content whose stream is seekable. A null Content throws
                // NullReferenceException, and a non-seekable stream makes the Position reset throw
                // NotSupportedException.
                var stream = request.Content.ReadAsStreamAsync().Result;
                stream.Position = 0;
                stream.CopyTo(contentStream);
                // Rewound so the response content is read from the start of the copy.
                contentStream.Position = 0;

                return new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StreamContent(contentStream),
                };
            }, cancellationToken);
        }
    }
}
