/*
 * Compressor for the "deflate" content encoding, built on DeflateStream at a chosen level that
 * defaults to Optimal. Both wrappers use leaveOpen, so disposing them after Compress or Decompress
 * flushes the data and leaves the caller's stream open.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System.IO;
    using System.IO.Compression;

    public class DeflateCompressor : Compressor
    {
        public override string EncodingType => "deflate";
        public CompressionLevel CompressionLevel { get; }

        public DeflateCompressor(CompressionLevel compressionLevel = CompressionLevel.Optimal)
        {
            this.CompressionLevel = compressionLevel;
        }

        public override Stream CreateCompressionStream(Stream output) => new DeflateStream(output, this.CompressionLevel, leaveOpen: true);

        public override Stream CreateDecompressionStream(Stream input) => new DeflateStream(input, CompressionMode.Decompress, leaveOpen: true);
    }
}
