using System.IO;
using System.IO.Compression;

namespace Quanedex.ApplicationManagement.Feed
{
    /// <summary>
    /// Utility for reading and writing blob data, which is a compressed binary stream.
    /// </summary>
    public static class BlobStream
    {
        /// <summary>
        /// Creates a stream that writes compressed blob data to a raw stream.
        /// </summary>
        /// <param name="rawStream">The stream that the blob data should be written (compressed) into.</param>
        /// <returns>A stream that writes via the raw stream in compressed form.</returns>
        public static Stream OpenWrite(Stream rawStream)
        {
            // The returned stream must be disposed to flush the final compressed block, and
            // disposing it also disposes rawStream.
            return new DeflateStream(rawStream, CompressionMode.Compress);
        }

        /// <summary>
        /// Creates a stream that consumes compressed blob data from a stream.
        /// </summary>
        /// <param name="blobStream">The stream that contains the compressed blob data.</param>
        /// <returns>A stream that allows read the decompressed data.</returns>
        public static Stream OpenRead(Stream blobStream)
        {
            // Raw deflate data with no header, so input must come from OpenWrite; disposing the
            // result also disposes blobStream.
            return new DeflateStream(blobStream, CompressionMode.Decompress);
        }
    }
}
