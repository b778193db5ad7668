/*
 * Request content that RequestCompressionHandler puts in place of the original: it carries the
 * original content's headers plus Content-Encoding set to the compressor's EncodingType, and when
 * sent writes the original body through the compressor.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System.IO;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    public class CompressedContent : HttpContent
    {
        private readonly HttpContent m_OriginalContent;
        private readonly ICompressor m_Compressor;

        public CompressedContent(HttpContent content, ICompressor compressor)
        {
            m_OriginalContent = content;
            m_Compressor = compressor;

            foreach (var header in m_OriginalContent.Headers)
            {
                Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            Headers.ContentEncoding.Add(m_Compressor.EncodingType);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
        {
            using (var source = await m_OriginalContent.ReadAsStreamAsync().ConfigureAwait(false))
            {
                await m_Compressor.Compress(source, stream).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The compressed length is not known before the body is written.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = -1;
            return false;
        }
    }
}
