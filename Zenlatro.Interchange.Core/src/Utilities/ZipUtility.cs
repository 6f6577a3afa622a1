/*
 * Wraps SharpZipLib to build a zip in memory from named text contents, zip a directory to a file,
 * and extract a zip into a directory. Every method catches all exceptions and logs them through
 * TraceEvents. Failures therefore reach callers only as a null stream from CreateZip, or as
 * missing output on disk.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using TraceEvents = Zenlatro.Logging.TraceEvents;

namespace Zenlatro.Interchange.Core.Utilities
{
    [SuppressMessage("ReSharper", "ArrangeThisQualifier")]
    // ReSharper disable once InconsistentNaming
    public static class ZipUtility
    {

        /// <summary>
        /// Create Zip file.
        /// </summary>
        public static MemoryStream CreateZip(MemoryStream ms, string zipFileName, Dictionary<string, string> fileData)
        {
            // Writes each non-null value as an entry named by its key, encoded with the platform
            // default encoding, directly into ms. The same stream is returned rewound to position
            // 0, or null is returned after any failure.
            try
            {
                var zipOutputStream = new ZipOutputStream(ms);
                foreach (var kvp in fileData)
                {
                    if (kvp.Value is null) continue;
                    var outPutData = new MemoryStream(Encoding.Default.GetBytes(kvp.Value));
                    // Level 0 stores entries without compression.
                    zipOutputStream.SetLevel(0);
                    var entry = new ZipEntry(kvp.Key)
                    {
                        DateTime = DateTime.Now
                    };

                    zipOutputStream.PutNextEntry(entry);
                    StreamUtils.Copy(outPutData, zipOutputStream, new byte[4096]);
                    zipOutputStream.CloseEntry();
                }

                zipOutputStream.IsStreamOwner = false;    // False stops the Close also Closing the underlying stream.
                zipOutputStream.Close();

                ms.Position = 0;
                return ms;
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
                return null;
            }
        }
        /// <summary>Zips a directory</summary>
        public static void Zip(string zipDirectory, string zipFileName)
        {
            try
            {
                // A missing source is only logged at info level: no file is written and no error
                // reaches the caller.
                if (!Directory.Exists(zipDirectory))
                {
                    TraceEvents.Log.Info("Cannot find directory '" + zipDirectory + "'");
                    return;
                }
                FastZip fz = new FastZip();
                // Zips the whole directory tree recursively, with an empty filter, into
                // zipFileName.
                fz.CreateZip(zipFileName, zipDirectory, true, "");
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
        }
        /// <summary>Zips a directory</summary>
        public static void Zip(string sourceDirectory, string destinationDirectory, string zipFileName)
        {
            try
            {
                if (!Directory.Exists(sourceDirectory))
                {
                    TraceEvents.Log.Info("Cannot find directory '" + sourceDirectory + "'");
                    return;
                }
                // Unlike the source, a missing destination directory is created before zipping.
                if (!Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }
                var fz = new FastZip();
                fz.CreateZip(Path.Combine(destinationDirectory, zipFileName), sourceDirectory, true, "");
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
        }
        /// <summary>
        /// UnZip file to Directory
        /// </summary>
        public static void UnZip(string zipDirectory, string zipFileName, bool isZip)
        {
            try
            {
                // The target directory is created when absent, and the null filter extracts every
                // entry.
                if (!Directory.Exists(zipDirectory))
                {
                    Directory.CreateDirectory(zipDirectory);
                }
                FastZip fz = new FastZip();
                fz.ExtractZip(zipFileName, zipDirectory, null);
            }
            catch (Exception ex)
            {
                TraceEvents.Log.Error(ex);
            }
        }
    }
}
