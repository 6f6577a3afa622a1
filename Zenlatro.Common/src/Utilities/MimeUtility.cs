/*
 * Loads a table of file-extension entries from mimemap.json once, in the static constructor. It
 * uses that table to check a file's leading bytes and to map an extension to a content type. The
 * file is looked up first under the temp upload path through the file service, then in the
 * application base directory. If neither yields text, the table stays empty, so Check accepts
 * every file and GetMimeMapping returns an empty string. Both lookups match the extension without
 * regard to case and take the first matching entry.
 */
namespace Zenlatro.Common.Utilities
{
    #region Using

    using Zenlatro.Common.Entities;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    #endregion Using

    public static class MimeUtility
    {
        private static readonly List<MimeCheck> MimeTypes;

        static MimeUtility()
        {
            MimeTypes = new List<MimeCheck>();
            var path = CommonUtility.CombinePathWithTempUploadPath("mimemap.json", true);
            var json = string.Empty;
            if (AppManager.FileService.Exists(path))
            {
                Log.Debug($"MimeUtility => Reading mimemap.json from {path}");
                json = AppManager.FileService.ReadAllText(path);
            }
            else
            {
                //fallback file seach logic
                var currentPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mimemap.json");
                if (File.Exists(currentPath))
                {
                    Log.Debug($"MimeUtility => Reading mimemap.json from {currentPath}");
                    json = File.ReadAllText(currentPath);
                }
                else
                {
                    Log.Debug("MimeUtility => mimemap.json file is missing");
                }
            }

            if (!string.IsNullOrEmpty(json))
            {
                Log.Debug($"MimeUtility => mimemap.json - Contents {json}");
                // Swaps the empty list for the parsed entries, only when some text was read.
                MimeTypes = JsonConvert.DeserializeObject<List<MimeCheck>>(json);
            }
        }

        /// <summary>
        /// Returns true for any extension not in the table. Otherwise it rewinds the stream to the
        /// start, reads up to 16 bytes and compares the hex text of the first four against the
        /// entry's MimeValues.
        /// </summary>
        public static bool Check(Stream fileStream, string fileName)
        {
            var fileExt = Path.GetExtension(fileName);
            var mimeCheck = MimeTypes.Where(m => m.FileExtension.Equals(fileExt, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

            bool check;

            if (mimeCheck != null)
            {
                // Rewinding needs a seekable stream, and it ignores the caller's position. The
                // reads leave the stream advanced.
                fileStream.Position = 0;
                var binaryReader = new BinaryReader(fileStream);
                var bytes = binaryReader.ReadBytes(16);
                // BitConverter yields "XX-XX-..." text, and the first 11 characters cover four
                // bytes, e.g. four bytes give "AA-BB-CC-DD". A stream of fewer than four bytes
                // gives shorter text, which is padded with spaces to that length.
                var hex = BitConverter.ToString(bytes).PadRight(11).Substring(0, 11);
                Log.Debug("MimeUtility.Check() => Mime value for " + fileName + " = " + hex);

                // An entry with no MimeValues accepts any content. Otherwise the match is exact,
                // so table values must use the same uppercase, dash-separated form that
                // BitConverter produces.
                check = mimeCheck.MimeValues.Length == 0 || mimeCheck.MimeValues.Contains(hex);
                Log.Debug($"MimeUtility.Check() => file extension check for {fileName} = {check}");
            }
            else
            {
                Log.Debug("MimeUtility.Check() => file extension not available for check: " + fileExt);
                return true;
            }

            return check;
        }

        /// <summary>
        /// Throws on a null or empty name, or one with no extension (for example "report" or
        /// "report."). Otherwise it returns the first matching entry's ContentType, or an empty
        /// string when none matches.
        /// </summary>
        public static string GetMimeMapping(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentNullException(nameof(fileName));
            }

            if (!Path.HasExtension(fileName))
            {
                throw new ArgumentException("fileName must have valid extension");
            }
            var fileExt = Path.GetExtension(fileName);
            var mimeCheck = MimeTypes.Where(m => m.FileExtension.Equals(fileExt, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();

            if (mimeCheck != null)
            {
                return mimeCheck.ContentType;
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
