/*
 * Converts between strings and compressed byte arrays. CallpopCompress and UnCompress pair UTF-8
 * text with GZip bytes, and UnCompress reads through the local CopyTo helper. Compress instead
 * takes a stream and returns raw Deflate bytes with no GZip header, which is not the format
 * UnCompress reads.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PridaNor.Http
{
    public static class Compression
    {
        public static byte[] CallpopCompress(string str)
        {
            using (var msi = new MemoryStream(Encoding.UTF8.GetBytes(str)))
            using (var mso = new MemoryStream())
            {
                // The GZip stream must be disposed before mso.ToArray so that it flushes its last
                // block and footer into mso.
                using (var gs = new GZipStream(mso, CompressionMode.Compress))
                {
                    msi.CopyTo(gs);
                }

                return mso.ToArray();
            }
        }

        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];
            int cnt;
            // The loop ends when Read returns 0 at end of stream, and each write copies only cnt
            // bytes because the last chunk is usually shorter than 4096.
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }

        public static string UnCompress(byte[] bytes)
        {
            using (var msi = new MemoryStream(bytes))
            using (var mso = new MemoryStream())
            {
                using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                {
                    CopyTo(gs, mso);
                }

                return Encoding.UTF8.GetString(mso.ToArray());
            }
        }

        public static byte[] Compress(Stream input)
        {
            using (var output = new MemoryStream())
            {
                using (DeflateStream dstream = new DeflateStream(output, CompressionMode.Compress))
                {
                    input.CopyTo(dstream);
                    // Closing here flushes the compressed tail into output before ToArray is
                    // called, and the using statement then disposes the stream a second time.
                    dstream.Close();
                    return output.ToArray();
                }
            }
        }
    }
}
