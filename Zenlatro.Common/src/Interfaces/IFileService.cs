using System.IO;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// File Service
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// Write all text to file
        /// </summary>
        /// <param name="contents"></param>
        /// <param name="path"></param>
        void WriteAllText(string contents, string path);

        /// <summary>
        /// Read all text from file
        /// </summary>
        /// <param name="path"></param>
        string ReadAllText(string path);

        /// <summary>
        /// Upload
        /// </summary>
        /// <param name="sourceFileName"></param>
        /// <param name="destFileName"></param>
        void Upload(string sourceFileName, string destFileName);

        /// <summary>
        /// Copy
        /// </summary>
        /// <param name="sourceFileName"></param>
        /// <param name="destFileName"></param>
        /// <param name="overwrite"></param>
        void Copy(string sourceFileName, string destFileName, bool overwrite);

        /// <summary>
        /// Copy folder data
        /// </summary>
        /// <param name="sourceFolder">Source folder name</param>
        /// <param name="destFolder">Destination folder name</param>
        void MoveFolderData(string sourceFolder, string destFolder);

        /// <summary>
        /// Move
        /// </summary>
        /// <param name="sourceFileName"></param>
        /// <param name="destFileName"></param>
        void Move(string sourceFileName, string destFileName);

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="path"></param>
        void Delete(string path);

        /// <summary>
        /// Exists
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        bool Exists(string path);

        /// <summary>
        /// Upload With Stream
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        void UploadStream(Stream stream, string path);

        /// <summary>
        /// Download Stream
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        /// <remarks>This function expects the caller to dispose the stream when done</remarks>
        Stream DownloadStream(string path);

        /// <summary>
        /// Download Byte Array
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        byte[] DownloadByteArray(string path);

        /// <summary>
        /// Returns the file's size in bytes.
        /// </summary>
        long Length(string path);

        /// <summary>
        /// Returns the last-modified time as a string, not as a DateTime.
        /// </summary>
        string LastModified(string path);
    }
}
