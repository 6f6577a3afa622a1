/*
 * Uploads one page layout from the definition's PageLayouts folder into the master page gallery,
 * replacing any file with that name. It sets the layout's title and associated content type before
 * checking the file in and publishing it.
 */
using System;
using Microsoft.SharePoint.Client;
using Zenlatro.SiteDeployer.Common;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class PageLayoutService
    {
        /// <summary>
        /// Uploads PageLayouts\name to the master page gallery folder, sets its page layout
        /// metadata, then checks it in and publishes it.
        /// </summary>
        private void UploadPageLayout(ClientContext context, string name, string folder, string title, string publishingAssociatedContentType)
        {
            var web = GetWeb(context);
            var target = web.GetCatalog((int)ListTemplateType.MasterPageCatalog).RootFolder;
            if (!string.IsNullOrEmpty(folder))
            {
                target = target.Folders.Add(folder);
            }
            // EnvironmentPath is joined without a separator, so it must end in a backslash.
            var path = EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\PageLayouts\\" + name;
            var file = target.Files.Add(new FileCreationInformation { Content = System.IO.File.ReadAllBytes(path), Url = name, Overwrite = true });
            // CheckOutType and Level are loaded here so the check-in and publish tests below see
            // the file's state after the upload.
            context.Load(file, f => f.CheckOutType, f => f.Level);
            context.ExecuteQuery(string.Empty);

            SetPageLayoutMetadata(web, file, title, publishingAssociatedContentType);
            if (file.CheckOutType != CheckOutType.None)
            {
                file.CheckIn(string.Empty, CheckinType.MajorCheckIn);
            }
            if (file.Level == FileLevel.Draft)
            {
                file.Publish(string.Empty);
            }
            context.ExecuteQuery(string.Empty);
            Console.WriteLine("Uploaded page layout " + name);
        }
    }
}
