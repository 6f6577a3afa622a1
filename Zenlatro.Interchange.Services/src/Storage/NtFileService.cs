/*
 * Implements IFileService on the local file system through System.IO. The methods that create or
 * overwrite a file first create the destination's directory if needed. DownloadStream, ReadAllText
 * and LastModified treat a missing file as empty, returning an empty stream, an empty string or an
 * empty timestamp.
 */
using System;
using System.IO;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Utilities;

namespace Zenlatro.Interchange.Services.Storage
{
    public class NtFileService : IFileService
    {
        public void WriteAllText(string contents, string path)
        {
            CreateDirectoryIfNotExists(path);
            // File.WriteAllText replaces any existing file.
            File.WriteAllText(path, contents);
        }

        public void Upload(string sourceFileName, string destFileName)
        {
            // Copies the file at sourceFileName to destFileName, replacing any existing file.
            CreateDirectoryIfNotExists(destFileName);
            File.Copy(sourceFileName, destFileName, true);
        }

        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            CreateDirectoryIfNotExists(destFileName);
            File.Copy(sourceFileName, destFileName, overwrite);
        }

        public void Move(string sourceFileName, string destFileName)
        {
            // File.Move fails when the destination exists, so an existing file is deleted first;
            // in that case its directory already exists and isn't created.
            if (Exists(destFileName))
                Delete(destFileName);
            else
                CreateDirectoryIfNotExists(destFileName);
            File.Move(sourceFileName, destFileName);
        }

        public void Delete(string path)
        {
            if (Exists(path))
            {
                File.Delete(path);
            }
        }

        public bool Exists(string path)
        {
            return File.Exists(path);
        }

        public Stream DownloadStream(string path)
        {
            // A missing file gives an empty MemoryStream instead of an exception; the caller owns
            // and disposes the returned stream.
            if (!Exists(path)) return new MemoryStream();
            return File.OpenRead(path);
        }

        public void UploadStream(Stream stream, string path)
        {
            // Rewinds first, so the whole stream is written even if it was read before; the stream
            // must therefore be seekable.
            stream.Position = 0;
            // Bytes read per chunk, 1024 × 1024.
            var fileBufferSize = 1048576;
            CreateDirectoryIfNotExists(path);
            // Disposing the BinaryReader also closes the passed-in stream, so callers can't use it
            // afterwards.
            using (var input = new BinaryReader(stream))
            {
                // FileMode.Create truncates an existing file before the copy.
                using (var output = new BinaryWriter(File.Open(path, FileMode.Create)))
                {
                    var buffer = input.ReadBytes(fileBufferSize);
                    // ReadBytes returns an empty array only at the end of the stream, which ends
                    // the loop.
                    while (buffer.Length != 0)
                    {
                        output.Write(buffer, 0, buffer.Length);
                        buffer = input.ReadBytes(fileBufferSize);
                    }

                    output.Flush();
                    output.Close();
                }

                input.Close();
            }
        }

        public byte[] DownloadByteArray(string path)
        {
            return StreamUtility.ConvertToByteArray(DownloadStream(path));
        }

        public string ReadAllText(string path)
        {
            return Exists(path) ? File.ReadAllText(path) : "";
        }

        public long Length(string path)
        {
            // There is no existence check here, so FileInfo.Length throws FileNotFoundException
            // for a missing file.
            return new FileInfo(path).Length;
        }

        public string LastModified(string path)
        {
            // The last write time is in local time, formatted with the current culture.
            return Exists(path) ? Convert.ToString(new FileInfo(path).LastWriteTime) : string.Empty;
        }

        public void MoveFolderData(string sourceFolder, string destFolder)
        {
            throw new NotSupportedException();
        }

        private void CreateDirectoryIfNotExists(string path)
        {
            var fileInfo = new FileInfo(path);
            // Takes the directory part of the path, so the argument is read as a file path rather
            // than a folder path.
            if (!System.IO.Directory.Exists(fileInfo.Directory.FullName)) System.IO.Directory.CreateDirectory(fileInfo.Directory.FullName);
        }
    }
}
