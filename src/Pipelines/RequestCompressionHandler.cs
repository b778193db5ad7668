/*
 * Wraps any outgoing request body in CompressedContent using the given compressor before passing
 * the request on. Requests without a body, or a handler built with a null compressor, go through
 * untouched.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    public class RequestCompressionHandler : DelegatingHandler
    {
        private readonly ICompressor m_Compressor;

        public RequestCompressionHandler(ICompressor compressor)
        {
            m_Compressor = compressor;
        }

        /// <summary>
        /// Not async: the inner task is returned directly.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (m_Compressor != null && request.Content != null)
            {
                request.Content = new CompressedContent(request.Content, m_Compressor);
            }
            return base.SendAsync(request, cancellationToken);
        }
    }
}
