/*
 * Uploads a master page or HTML design file from the definition's MasterPages folder into the
 * master page gallery, checks it in and publishes it, and can make it the site's master page. The
 * web URL and the gallery root URL are loaded first because the upload and the master URL are both
 * built from them.
 */
using System;
using Microsoft.SharePoint.Client;
using Zenlatro.SiteDeployer.Common;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class MasterPageService
    {
        /// <summary>
        /// Uploads MasterPages\fileName, tokens replaced, to the master page gallery (into folder
        /// dir, the gallery root when empty), checks it in and publishes it; with activateMaster a
        /// .master file becomes the site's master page.
        /// </summary>
        private void UploadMasterHTML(ClientContext ctx, string fileName, string dir, bool activateMaster)
        {
            var web = GetWeb(ctx);
            var gallery = web.GetCatalog((int)ListTemplateType.MasterPageCatalog);
            ctx.Load(web, w => w.Url);
            ctx.Load(gallery.RootFolder, f => f.ServerRelativeUrl);
            ctx.ExecuteQuery(string.Empty);
            // Trimming and then adding one slash leaves exactly one trailing '/', so "x" and "x/"
            // both give "x/".
            var serverPath = gallery.RootFolder.ServerRelativeUrl.TrimEnd('/') + "/";
            if (!string.IsNullOrEmpty(dir))
            {
                // The folder gets its own round trip so it exists before the file is placed in it.
                gallery.RootFolder.Folders.Add(dir);
                ctx.ExecuteQuery(string.Empty);
            }

            var file = AddFormattedMasterPage(web.Url, web, "SiteDefinitions\\" + AssetDirectory + "\\MasterPages\\", fileName, serverPath, dir);
            if (file.CheckOutType != CheckOutType.None)
            {
                file.CheckIn(string.Empty, CheckinType.MajorCheckIn);
            }
            if (file.Level == FileLevel.Draft)
            {
                file.Publish(string.Empty);
            }
            if (activateMaster && fileName.EndsWith(".master", StringComparison.InvariantCultureIgnoreCase))
            {
                // For example, dir "Brand" and "site.master" give serverPath +
                // "Brand/site.master"; with an empty dir the result is serverPath + "site.master".
                var masterUrl = serverPath + dir + (string.IsNullOrEmpty(dir) ? string.Empty : "/") + fileName;
                // The system master page and the site master page both point at the same file.
                web.MasterUrl = masterUrl;
                web.CustomMasterUrl = masterUrl;
                web.Update();
            }
            // One round trip sends the queued check-in, publish and web update together.
            ctx.ExecuteQuery(string.Empty);
            Console.WriteLine("Uploaded master page " + fileName);
        }
    }
}
