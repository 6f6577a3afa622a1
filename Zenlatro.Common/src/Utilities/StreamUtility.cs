/*
 * Converts between streams and byte arrays held in memory.
 */
namespace Zenlatro.Common.Utilities
{
    using System.IO;
    using System.Linq;

    public static class StreamUtility
    {

        public static byte[] ConvertToByteArray(Stream input)
        {
            // Copies in 16 KB chunks from the stream's current position until Read returns 0; the
            // input is neither rewound nor disposed.
            byte[] buffer = new byte[16384]; // 16KB is quite the standard
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }

        public static Stream ConvertToStream(byte[] input)
        {
            // The MemoryStream wraps the given array without copying it, so later writes to the
            // array show through the stream.
            return new MemoryStream(input) { Position= 0};
        }

    }
}
