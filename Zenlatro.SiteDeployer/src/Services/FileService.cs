using System;
using System.IO;
using System.Linq;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;

namespace Zenlatro.SiteDeployer.Services
{
    /// <summary>
    /// Uploads the site definition's files: branding folders to the asset library, WebParts to the
    /// web part gallery, and each UploadFiles\&lt;library title&gt; folder into that library.
    /// </summary>
    public class FileService : SPWrapperBase
    {
        private const int BatchSize = 20;

        public string AssetDirectory { get; set; }
        /// <summary>
        /// Folder of the asset library the branding files go to; AssetDirectory when empty.
        /// </summary>
        public string AssetDirectoryTarget { get; set; }

        public bool EnsureBrandingDirectoryExists(string folderName)
        {
            return Directory.Exists(DefinitionPath(folderName));
        }

        /// <summary>
        /// Uploads the files of the branding folder (matching searchPattern, all when empty) to
        /// &lt;asset library&gt;/&lt;target directory&gt;/&lt;targetFolderName, or folderName when
        /// empty&gt;, one file per round trip.
        /// </summary>
        public void AddBrandingFilesToStyleLibrary(string folderName, string searchPattern, string targetFolderName)
        {
            AddBrandingFiles(folderName, searchPattern, targetFolderName, 1);
        }

        /// <summary>
        /// As AddBrandingFilesToStyleLibrary, sending BatchSize files per round trip.
        /// </summary>
        public void AddBrandingFilesToStyleLibraryInBatches(string folderName, string searchPattern, string targetFolderName)
        {
            AddBrandingFiles(folderName, searchPattern, targetFolderName, BatchSize);
        }

        public void AddFilesToWebPartGallery(string searchPattern, string targetFolderName)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var gallery = GetWeb(ctx).GetCatalog((int)ListTemplateType.WebPartCatalog);
                var count = UploadFolder(ctx, gallery.RootFolder, targetFolderName, DefinitionPath("WebParts"), searchPattern, 1);
                Console.WriteLine($"AddFilesToWebPartGallery: {count} files");
            }
        }

        /// <summary>
        /// One work unit per folder under UploadFiles, in name order.
        /// </summary>
        public int GetAddUploadFilesWorkUnits()
        {
            return UploadLibraries().Length;
        }

        /// <summary>
        /// Uploads the work unit's folder, subfolders included, into the library named after it and
        /// returns the number of files.
        /// </summary>
        public int AddUploadFilesRecursively(int workUnit)
        {
            var source = UploadLibraries()[workUnit];
            using (var ctx = GetConsoleClientContext())
            {
                var library = GetWeb(ctx).Lists.GetByTitle(Path.GetFileName(source));
                var count = UploadFolder(ctx, library.RootFolder, string.Empty, source, string.Empty, BatchSize);
                Console.WriteLine($"AddUploadFilesRecursively: {count} files to {Path.GetFileName(source)}");
                return count;
            }
        }

        private string[] UploadLibraries()
        {
            var directory = DefinitionPath("UploadFiles");
            return Directory.Exists(directory) ? Directory.GetDirectories(directory).OrderBy(d => d).ToArray() : new string[0];
        }

        private void AddBrandingFiles(string folderName, string searchPattern, string targetFolderName, int batchSize)
        {
            using (var ctx = GetConsoleClientContext())
            {
                var library = GetWeb(ctx).Lists.GetByTitle(AssetLibraryName);
                var target = (string.IsNullOrEmpty(AssetDirectoryTarget) ? AssetDirectory : AssetDirectoryTarget) + "/" +
                             (string.IsNullOrEmpty(targetFolderName) ? folderName : targetFolderName);
                var count = UploadFolder(ctx, library.RootFolder, target, DefinitionPath(folderName), searchPattern, batchSize);
                Console.WriteLine($"Added {count} {folderName} files to {AssetLibraryName}/{target}");
            }
        }

        /// <summary>
        /// Uploads the files of sourceDir and its subfolders below root/targetPath, creating the
        /// folders and overwriting files. Returns the number of files; a missing sourceDir gives 0.
        /// </summary>
        private int UploadFolder(ClientContext ctx, Folder root, string targetPath, string sourceDir, string searchPattern, int batchSize)
        {
            if (!Directory.Exists(sourceDir))
            {
                Console.WriteLine("Folder does not exist: " + sourceDir);
                return 0;
            }
            var folder = root;
            foreach (var name in (targetPath ?? string.Empty).Split(TrimChars, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.Folders.Add(name);
            }
            var count = 0;
            foreach (var file in Directory.GetFiles(sourceDir, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern))
            {
                folder.Files.Add(new FileCreationInformation { Content = System.IO.File.ReadAllBytes(file), Url = Path.GetFileName(file), Overwrite = true });
                if (++count % batchSize == 0)
                {
                    ctx.ExecuteQuery(string.Empty);
                }
            }
            ctx.ExecuteQuery(string.Empty);
            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                count += UploadFolder(ctx, folder, Path.GetFileName(directory), directory, searchPattern, batchSize);
            }
            return count;
        }

        private string DefinitionPath(string folderName)
        {
            return Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, folderName);
        }
    }
}
