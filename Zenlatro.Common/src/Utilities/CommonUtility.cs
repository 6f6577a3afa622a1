using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zenlatro.Common.Utilities
{
    /// <summary>
    /// Shared helpers; other parts add theirs in further partial files.
    /// </summary>
    public static partial class CommonUtility
    {
        /// <summary>
        /// The value cut to maxLength characters; with addEllipsis the cut text ends in "..." and
        /// still fits maxLength. Null stays null.
        /// </summary>
        /// <summary>The UTF-8 text of the bytes.</summary>
        public static string GetString(byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);

        /// <summary>The lower-case hex MD5 hash of the UTF-8 text.</summary>
        public static string Md5Hash(string text)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "").ToLowerInvariant();
            }
        }

        public static string Trunc(this string value, int maxLength, bool addEllipsis = false)
        {
            if (value == null || value.Length <= maxLength) return value;
            return addEllipsis && maxLength > 3 ? value.Substring(0, maxLength - 3) + "..." : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Seconds from now until date, but never fewer than min.
        /// </summary>
        public static long SecondsFromNowUntil(DateTime date, long min)
        {
            return Math.Max(min, (long)(date.ToUniversalTime() - DateTime.UtcNow).TotalSeconds);
        }

        public static long ToUnixSeconds(DateTime date)
        {
            return new DateTimeOffset(date.ToUniversalTime()).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Parses text holding a JSON object; false, with a null result, for anything else.
        /// </summary>
        public static bool TryParseJson(string text, out JObject result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(text) || !text.TrimStart().StartsWith("{")) return false;
            try
            {
                result = JObject.Parse(text);
                return true;
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        /// <summary>
        /// fileName inside AppSettings.TempUploadPath; with createFolder the folder is made when missing.
        /// </summary>
        public static string CombinePathWithTempUploadPath(string fileName, bool createFolder = false)
        {
            string folder = AppSettings.TempUploadPath;
            if (createFolder) Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}
