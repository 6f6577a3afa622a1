using System;
using System.Linq;
using Microsoft.SharePoint.Client;

namespace Zenlatro.Interchange.Services
{
    public partial class ConnectorService
    {
        /// <summary>
        /// The folder of that name inside parentFolder, or inside the folder at listUrl when no
        /// parent is given; it is created when missing.
        /// </summary>
        private Folder EnsureFolder(Web web, string listUrl, string folderUrl, Folder parentFolder)
        {
            var ctx = web.Context;
            var parent = parentFolder ?? web.GetFolderByServerRelativeUrl(listUrl);
            var folders = parent.Folders;
            ctx.Load(parent, f => f.ServerRelativeUrl);
            ctx.Load(folders);
            ctx.ExecuteQuery();
            var folder = folders.FirstOrDefault(f => f.Name.Equals(folderUrl, StringComparison.OrdinalIgnoreCase))
                         ?? folders.Add(parent.ServerRelativeUrl.TrimEnd('/') + "/" + folderUrl);
            ctx.Load(folder);
            ctx.ExecuteQuery();
            return folder;
        }
    }

    /// <summary>
    /// Row limits of lookup queries.
    /// </summary>
    public enum LookupItemsCount
    {
        Item1000 = 1000
    }
}
