/*
 * Wraps one Azure file share as path-based file storage. Paths go through Directory and File,
 * which walk "/" or "\" separated parts from the share root. Before any upload, FileForWrite
 * creates the share and every parent directory. Reads of a missing file give null or an empty
 * stream instead of throwing. Copy passes the whole file through memory, and Move is a Copy
 * followed by a Delete. GetAllDirectories lists the directories one level below a path together
 * with their metadata.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Azure.Storage;
using Microsoft.Azure.Storage.File;
using Zenlatro.Common;
using Zenlatro.Interchange.Core.Entities.WidgetStore;
using Zenlatro.Interchange.Core.Interfaces;

namespace Zenlatro.Interchange.Services.Storage
{
    /// <summary>
    /// The widget store's packages in an Azure file share (WidgetStoreConnectionString,
    /// WidgetStoreShareName): one directory per package, its metadata describing the package.
    /// Paths are relative to the share root, "/"-separated.
    /// </summary>
    public class ExternalAzureFileStorageService : ICloudStorage
    {
        private readonly CloudFileShare _share;

        public ExternalAzureFileStorageService()
        {
            // Without the settings, the development storage emulator and the share "widgetstore"
            // are used.
            _share = CloudStorageAccount.Parse(AppSettings.GetString("WidgetStoreConnectionString", "UseDevelopmentStorage=true"))
                .CreateCloudFileClient().GetShareReference(AppSettings.GetString("WidgetStoreShareName", "widgetstore"));
        }

        private CloudFileDirectory Directory(string path)
        {
            var dir = _share.GetRootDirectoryReference();
            // Both separators are accepted and empty parts are dropped, so "a//b/" and "a\b"
            // address the same directory; a null or empty path is the root.
            foreach (var part in (path ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                dir = dir.GetDirectoryReference(part);
            }
            return dir;
        }

        private CloudFile File(string path)
        {
            var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // The last part names the file and the rest its directory; a path with no parts makes
            // Last throw.
            return Directory(string.Join("/", parts.Take(parts.Length - 1))).GetFileReference(parts.Last());
        }

        private CloudFile FileForWrite(string path)
        {
            _share.CreateIfNotExists();
            var parts = path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Each ancestor is created in order, shortest first: for "a/b/c.txt" it creates "a"
            // and then "a/b". The file itself is only referenced and is created by the upload that
            // follows.
            for (var i = 1; i < parts.Length; i++)
            {
                Directory(string.Join("/", parts.Take(i))).CreateIfNotExists();
            }
            return File(path);
        }

        public void WriteAllText(string contents, string path) => FileForWrite(path).UploadText(contents);

        /// <summary>
        /// A missing file or share gives null, not an exception.
        /// </summary>
        public string ReadAllText(string path) => Exists(path) ? File(path).DownloadText() : null;

        public void Upload(string sourceFileName, string destFileName) => FileForWrite(destFileName).UploadFromFile(sourceFileName);

        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            // Without overwrite an existing destination raises an IOException; with it the
            // destination is replaced.
            if (!overwrite && Exists(destFileName)) throw new IOException("The file '" + destFileName + "' already exists.");
            // The source is downloaded whole into memory, and its length, fetched separately,
            // bounds the upload.
            FileForWrite(destFileName).UploadFromByteArray(DownloadByteArray(sourceFileName), 0, (int)Length(sourceFileName));
        }

        public void Move(string sourceFileName, string destFileName)
        {
            // The copy always overwrites, and the source is deleted only after the copy succeeds,
            // so a failure in between leaves both files.
            Copy(sourceFileName, destFileName, true);
            Delete(sourceFileName);
        }

        public void MoveFolderData(string sourceFolder, string destFolder)
        {
            // Only files directly in the folder are moved; subdirectories and their contents stay
            // behind.
            foreach (var item in Directory(sourceFolder).ListFilesAndDirectories().OfType<CloudFile>())
            {
                Move(sourceFolder.TrimEnd('/') + "/" + item.Name, destFolder.TrimEnd('/') + "/" + item.Name);
            }
        }

        public void Delete(string path) => File(path).DeleteIfExists();

        /// <summary>
        /// The share is checked first, so a missing share reports false.
        /// </summary>
        public bool Exists(string path) => _share.Exists() && File(path).Exists();

        public void UploadStream(Stream stream, string path) => FileForWrite(path).UploadFromStream(stream);

        public Stream DownloadStream(string path)
        {
            var stream = new MemoryStream();
            // A missing file leaves the stream empty.
            if (Exists(path)) File(path).DownloadToStream(stream);
            // Rewinding lets callers read from the start instead of from the end of what was
            // written.
            stream.Position = 0;
            return stream;
        }

        /// <summary>
        /// Relies on DownloadStream returning a MemoryStream.
        /// </summary>
        public byte[] DownloadByteArray(string path) => ((MemoryStream)DownloadStream(path)).ToArray();

        public long Length(string path)
        {
            var file = File(path);
            // Properties are filled only by FetchAttributes, so both the length and the
            // modification time need this extra call.
            file.FetchAttributes();
            return file.Properties.Length;
        }

        public string LastModified(string path)
        {
            var file = File(path);
            file.FetchAttributes();
            // Round-trip "o" format; null when the service reports no modification time.
            return file.Properties.LastModified?.ToString("o");
        }

        public bool CreateDirectory(string name)
        {
            _share.CreateIfNotExists();
            // Returns true only when the directory was newly created.
            return Directory(name).CreateIfNotExists();
        }

        public bool DeleteDirectory(string name) => Directory(name).DeleteIfExists();

        public List<ICloudDirectory> GetAllDirectories() => GetAllDirectories("");

        /// <summary>The directories under the given one (the share root when empty), with their metadata.</summary>
        public List<ICloudDirectory> GetAllDirectories(string version)
        {
            var parent = Directory(version);
            // A missing share or parent directory yields an empty list.
            if (!_share.Exists() || !parent.Exists()) return new List<ICloudDirectory>();
            // Files at this level are skipped; only directories are returned.
            return parent.ListFilesAndDirectories().OfType<CloudFileDirectory>().Select(dir =>
            {
                // Listing does not load a directory's metadata, so each directory is fetched once
                // more before its metadata is copied.
                dir.FetchAttributes();
                return (ICloudDirectory)new AzureStorageDirectory
                {
                    // The storage path is relative to the share: a parent of "v1/" and a directory
                    // "pkg" give "v1/pkg", and an empty parent gives "pkg".
                    Name = dir.Name,
                    StorageUri = (string.IsNullOrEmpty(version) ? "" : version.TrimEnd('/') + "/") + dir.Name,
                    Metadata = new Dictionary<string, string>(dir.Metadata)
                };
            }).ToList();
        }
    }
}
