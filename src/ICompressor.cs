/*
 * A stream codec keyed by its content-encoding name, writing source data into destination.
 */
using System.IO;
using System.Threading.Tasks;

namespace RaldaNo.WebApiDataProviderClient
{
    public interface ICompressor
    {
        string EncodingType { get; }
        Task Compress(Stream source, Stream destination);
        Task Decompress(Stream source, Stream destination);
    }
}
