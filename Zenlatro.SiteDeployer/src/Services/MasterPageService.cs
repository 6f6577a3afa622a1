/*
 * Uploads master page files from a local asset folder into a SharePoint site. AddMasterPages lists
 * the top-level files under EnvironmentPath/SiteDefinitions/AssetDirectory/MasterPages and skips
 * any excluded names. It passes each remaining name to UploadMasterHTML, and every call shares one
 * client context. AddFormattedMasterPage reads a local file, fills in its {{SiteUrl}} and
 * {{CDNPrefix}} tokens, and uploads the result, overwriting any existing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using File = Microsoft.SharePoint.Client.File;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class MasterPageService : SPWrapperBase
    {
        public MasterPageService():base()
        {            
        }

        private bool _addToRoot = false;

        public string AssetDirectory { get; set; }

        public bool AddToRoot
        {
            get
            {
                return _addToRoot;
            }
            set
            {
                _addToRoot = value;
            }
        }

        public string CDNPrefix { get; set; }

        public void AddMasterPages(String[] excludefiles = null, bool activateMaster = true)
        {
            var files = GetFiles();
            // Names are lower-cased so the IndexOf check below matches them regardless of case;
            // null means nothing is excluded.
            excludefiles = excludefiles != null ? excludefiles.Select(c => c.ToLower()).ToArray() : null;
            using (var sqlclient = GetConsoleClientContext())
            {
                foreach (string f in files)
                {
                    var fn = Path.GetFileName(f);
                    if (excludefiles == null || Array.IndexOf(excludefiles, fn.ToLower()) == -1)
                    {
                        // With AddToRoot set, the upload gets an empty folder instead of
                        // AssetDirectory, but the files are still read from the AssetDirectory
                        // path.
                        var dir = AssetDirectory;
                        if (AddToRoot)
                        {
                            dir = "";
                        }
                        UploadMasterHTML(sqlclient, fn, dir, activateMaster);
                    }
                }
            }
        }

        protected File AddFormattedMasterPage(string rootUrl, Web web, string filePath, string fileName, string serverPath, string serverFolder)
        {
            // The slash is added only when serverFolder is non-empty: "/_catalogs/masterpage/"
            // plus folder "Brand" and file "a.html" gives "/_catalogs/masterpage/Brand/a.html",
            // and with no folder it gives "/_catalogs/masterpage/a.html".
            string newfileurl = serverPath + serverFolder + (string.IsNullOrEmpty(serverFolder) ? string.Empty : @"/") + fileName;
            Folder masterpageLibrary = web.GetFolderByServerRelativeUrl(serverPath + serverFolder);
            // Forward slashes in fileName become backslashes for the local path, and filePath is
            // joined without a separator, so it needs its own trailing one.
            string path = this.EnvironmentPath + filePath + fileName.Replace("/", "\\");
            string webUrl = web.Url;
            
            var masterHTML = System.IO.File.ReadAllText(path);
            var replacements = new Dictionary<string, string>()
            {
                { "{{SiteUrl}}", webUrl },
                { "{{CDNPrefix}}", this.CDNPrefix }
            };

            Console.WriteLine("Replacing {{SiteUrl}} with " + webUrl);
            Console.WriteLine("Replacing {{CDNPrefix}} with " + this.CDNPrefix);


            var formattedMaster = ReplaceTokens(masterHTML, replacements);            

            FileCreationInformation masterfileInfo = new FileCreationInformation()
            {
                Content = Encoding.UTF8.GetBytes(formattedMaster),
                Url = newfileurl,
                Overwrite = true
            };
            
            var fileDestination = masterpageLibrary.Files.Add(masterfileInfo);            

            // Loads the returned file's checkout type and publishing level in the same request, so
            // callers can read them without another round trip.
            web.Context.Load(fileDestination, f => f.CheckOutType, f => f.Level);
            web.Context.ExecuteQuery(string.Empty);

            return fileDestination;
        }

        private string[] GetFiles()
        {
            // Path.Combine throws when AssetDirectory is null, so it must be set before
            // AddMasterPages runs.
            var filePath = Path.Combine(this.EnvironmentPath, _siteDefinitionsDirectory, this.AssetDirectory, _masterPageDirectory);
            return Directory.GetFiles(filePath, "*", SearchOption.TopDirectoryOnly);
        }

        private const String _siteDefinitionsDirectory = "SiteDefinitions";
        private const String _masterPageDirectory = "MasterPages";
    }
}
