/*
 * Carries an uploaded attachment's file name, action and content, and reads the content lazily
 * from the uploads folder. When a ContentStream read finds no stream or an empty one, it copies
 * the file into memory and then deletes the file. Every read rewinds the stream to the start.
 * Close disposes that stream, and CleanLocal deletes leftover upload files for a list of
 * attachments.
 */
using static Zenlatro.Common.AppManager;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.Collections.Generic;
using System.IO;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    public class AttachmentInformation
    {
        /// <summary>
        /// Content stream
        /// </summary>
        public Stream ContentStream
        {
            get {
                // An unset or zero-length stream counts as not loaded, so a file that was missing
                // on one read is looked for again on the next.
                if(_stream == null || _stream.Length <= 0)
                {
                    _stream = GetContentStream();
                }
                // Rewinding is needed because the copy in GetContentStream leaves the memory
                // stream positioned at its end.
                _stream.Position = 0;
                return _stream;
            }
            set => _stream = value;
        }
        /// <summary>
        /// File name
        /// </summary>
        public string FileName { get; set; }

        public AttachmentAction Action { get; set; }

        /// <summary>
        /// Attachment name
        /// </summary>
        public string AttachmentName
        {
            get
            {
                if (FileName.Contains("~"))
                {
                    // Returns the segment after the first tilde: "ab12~report.pdf" gives
                    // "report.pdf", and "a~b~c" gives "b".
                    return FileName.Split(new char[] { '~' })[1];
                }
                else return FileName;
            }
        }


        #region Private
        private Stream _stream;
        private Stream GetContentStream()
        {
            var fileLocation = HttpUtility.MapPath("~/uploads") + "//" + FileName;
            // A missing file yields an empty memory stream. A failed delete is only logged, and
            // the copied content is still returned.
            if (File.Exists(fileLocation))
            {
                MemoryStream memoryStream = new MemoryStream();

                using (FileStream fileStream = File.OpenRead(fileLocation))
                {
                    fileStream.CopyTo(memoryStream);
                }
                try
                {
                    File.Delete(fileLocation);
                }
                catch(Exception ex)
                {
                    Log.Error(ex.ToString());
                }
                return memoryStream;
            }
            return new MemoryStream();
        }
        #endregion

        #region Public
        public void Close()
        {
            try
            {
                // Going through the getter means an unset or empty stream is first loaded from the
                // uploads folder.
                var contentStream = ContentStream;
                if (contentStream != null && contentStream.Length > 0)
                {
                    contentStream.Close();
                    contentStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }
        public void CleanLocal(List<AttachmentInformation> attachments)
        {
            try
            {
                // Works on the passed list, not on this instance. A failed delete is logged per
                // item so the loop continues, and the outer catch logs anything else, such as a
                // null list.
                foreach (AttachmentInformation attachmentInformation in attachments)
                {
                    try
                    {
                        var fileLocation = HttpUtility.MapPath("~/uploads") + "//" + attachmentInformation.FileName;
                        if (File.Exists(fileLocation))
                        {
                            File.Delete(fileLocation);
                        }
                    }
                    catch (Exception ex1)
                    {
                        Log.Error(ex1.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }
        #endregion
    }
}
