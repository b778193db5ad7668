/*
 * Compressor for the "gzip" content encoding, built on GZipStream at a chosen level that defaults
 * to Optimal. Both wrappers use leaveOpen, so disposing them after Compress or Decompress flushes
 * the data and leaves the caller's stream open.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System.IO;
    using System.IO.Compression;

    public class GZipCompressor : Compressor
    {
        public override string EncodingType => "gzip";
        public CompressionLevel CompressionLevel { get; }

        public GZipCompressor(CompressionLevel compressionLevel = CompressionLevel.Optimal)
        {
            this.CompressionLevel = compressionLevel;
        }

        public override Stream CreateCompressionStream(Stream output) => new GZipStream(output, this.CompressionLevel, leaveOpen: true);

        public override Stream CreateDecompressionStream(Stream input) => new GZipStream(input, CompressionMode.Decompress, leaveOpen: true);
    }
}
