/*
 * Gzip helpers. One checks whether a client's Accept-Encoding header allows a gzipped reply. The
 * other two unpack gzipped bytes, either to raw bytes or to text read as UTF-8 or UTF-16
 * little-endian.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Core.Helpers
{
    public static class CompressHelper
    {
        public enum TextEncoding
        {
            Utf8,
            UTF16LittleEndian,
        }

        /// <summary>
        /// Whether an Accept-Encoding header allows a gzipped reply.
        /// </summary>
        public static bool IsGZipSupported(string acceptEncoding)
        {
            // This is a substring match, so any header that mentions gzip counts, for example
            // "deflate, GZIP;q=0.5"; a null header gives false.
            return acceptEncoding != null && acceptEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static byte[] GZipDecompress(byte[] data)
        {
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var plain = new MemoryStream())
            {
                gzip.CopyTo(plain);
                return plain.ToArray();
            }
        }

        public static string GZipDecompressToString(byte[] data, TextEncoding encoding = TextEncoding.Utf8)
        {
            // Any value other than Utf8 selects Encoding.Unicode, and the reader reads the whole
            // gzip stream to its end.
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, encoding == TextEncoding.Utf8 ? Encoding.UTF8 : Encoding.Unicode))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
