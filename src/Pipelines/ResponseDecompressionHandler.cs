/*
 * Advertises the encodings it can decode on each request. When the response declares one of those
 * encodings, the handler replaces the body with a decompressed in-memory copy. The
 * encoding-to-compressor table is built once in the constructor and shared by every call.
 * SendAsync reads that table to set Accept-Encoding and to pick the decompressor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient.Pipelines
{
    public class ResponseDecompressionHandler : DelegatingHandler
    {
        private Dictionary<string, ICompressor> Providers { get; }

        public ResponseDecompressionHandler(params ICompressor[] providers)
        {
            Providers = new Dictionary<string, ICompressor>();
            // With no compressors given, gzip and deflate at Optimal level are registered under
            // their EncodingType names as returned.
            if (providers == null || providers.Length == 0)
            {
                var gzipCompressor = new GZipCompressor(CompressionLevel.Optimal);
                Providers[gzipCompressor.EncodingType] = gzipCompressor;

                var deflateCompressor = new DeflateCompressor(CompressionLevel.Optimal);
                Providers[deflateCompressor.EncodingType] = deflateCompressor;
            }
            else
            {
                foreach (var provider in providers)
                {
                    // Keys are lower-cased to match the lower-cased response header; a later
                    // provider with the same name replaces an earlier one.
                    Providers[provider.EncodingType.ToLower()] = provider;
                }
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Clearing first discards any Accept-Encoding the caller set, so only decodable
            // encodings are offered.
            request.Headers.AcceptEncoding.Clear();
            foreach (var encodingType in Providers.Keys)
            {
                request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue(encodingType));
            }
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // Only the first listed encoding is checked; e.g. "GZIP" becomes "gzip" and is looked
            // up, while a missing header becomes empty and skips decompression.
            var contentEncoding = (response.Content.Headers.ContentEncoding.FirstOrDefault() ?? string.Empty).ToLower();
            if (!string.IsNullOrEmpty(contentEncoding) && Providers.ContainsKey(contentEncoding))
            {
                response.Content = await DecompressContentAsync(response.Content, Providers[contentEncoding]).ConfigureAwait(false);
            }
            return response;
        }

        private static async Task<HttpContent> DecompressContentAsync(HttpContent compressedContent, ICompressor compressor)
        {
            using (compressedContent)
            {
                var decompressed = new MemoryStream();
                await compressor.Decompress(await compressedContent.ReadAsStreamAsync(), decompressed)
                            .ConfigureAwait(false);

                // Rewinding is required; otherwise the new StreamContent would start at the end
                // and read nothing.
                decompressed.Position = 0;
                return new StreamContent(decompressed)
                {
                    Headers = { ContentType = compressedContent.Headers.ContentType }
                };
            }
        }
    }
}
