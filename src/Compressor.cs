/*
 * Base for stream compressors. Subclasses supply the content-encoding name and wrap a stream for
 * compressing or decompressing, and Compress and Decompress copy data asynchronously through that
 * wrapper.
 */
namespace RaldaNo.WebApiDataProviderClient
{
    using System.IO;
    using System.Threading.Tasks;

    public abstract class Compressor : ICompressor
    {
        public abstract string EncodingType { get; }

        public abstract Stream CreateCompressionStream(Stream output);

        public abstract Stream CreateDecompressionStream(Stream input);

        public virtual Task Compress(Stream source, Stream destination)
        {
            var compressed = this.CreateCompressionStream(destination);
            // The wrapper must be disposed to write its final compressed bytes, and the
            // continuation does this after copying ends, then passes on how the copy ended.
            return source.CopyToAsync(compressed)
                         .ContinueWith(task => { compressed.Dispose(); return task; }).Unwrap();
        }

        public virtual Task Decompress(Stream source, Stream destination)
        {
            var decompressed = this.CreateDecompressionStream(source);
            return decompressed.CopyToAsync(destination)
                               .ContinueWith(task => { decompressed.Dispose(); return task; }).Unwrap();
        }
    }
}
