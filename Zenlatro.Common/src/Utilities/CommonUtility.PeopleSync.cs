using System;
using System.Text;

namespace Zenlatro.Common.Utilities
{
    public static partial class CommonUtility
    {
        /// <summary>
        /// Finds key in a "key=value" list joined by separator, such as a storage connection
        /// string. The key matches without regard to case; the value is everything after the first
        /// '='. Returns false, with a null value, when the key is absent.
        /// </summary>
        public static bool TryGetValueByKey(string text, char separator, string key, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(text))
                return false;

            foreach (var part in text.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && string.Equals(pair[0].Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair[1];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Base64 of the expiry time (now plus min minutes, UTC) followed by the lowercased host.
        /// </summary>
        public static string GenerateToken(string host, int min = 6)
        {
            var time = DateTime.UtcNow.AddMinutes(min);

            byte[] buffer = BitConverter.GetBytes(time.ToBinary());
            byte[] content = Encoding.UTF8.GetBytes(host.ToLower());
            byte[] input = new byte[buffer.Length + content.Length];
            Buffer.BlockCopy(buffer, 0, input, 0, buffer.Length);
            Buffer.BlockCopy(content, 0, input, buffer.Length, content.Length);
            return Convert.ToBase64String(input);
        }
    }
}
