/*
 * Reads page layout definitions from an Elements.xml file under the asset directory and passes
 * each one to UploadPageLayout, after first making sure a fixed content type exists in the target
 * web. AddPageLayouts does all of this on one client context, which is disposed when the loop
 * ends. SetPageLayoutMetadata is the follow-up step for an uploaded layout: it sets a master page
 * catalog content type, a title and the associated content type string on the file's list item.
 */
using Zenlatro.SiteDeployer.Common;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using OfficeDevPnP.Core.Framework.Provisioning.Providers.Xml;
using System.Linq;
using System.Xml;

namespace Zenlatro.SiteDeployer.Services
{
    public partial class PageLayoutService : SPWrapperBase
    {
        private const string _pageLayoutDirectory = "PageLayouts";
        public string AssetDirectory { get; set; }

        public void AddPageLayouts()
        {
            using (ClientContext context = this.GetConsoleClientContext())
            {
                CreateZenlatroIgniteContentType(context);

                // The path is built by plain concatenation, so EnvironmentPath has to end with a
                // backslash for the result to be a valid path.
                string fullName = EnvironmentPath + @"SiteDefinitions\" + AssetDirectory + @"\PageLayouts\Elements.xml";

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(System.IO.File.ReadAllText(fullName));
                System.Xml.XmlNodeList elementsNode = doc.GetElementsByTagName("pagelayouts");
                // Only pagelayout elements directly under a pagelayouts root are read. Each one
                // needs name, folder, publishingAssociatedContentType and title attributes,
                // because a missing attribute makes .Value throw.
                System.Xml.XmlNodeList pageLayouts = doc.SelectNodes("/pagelayouts/pagelayout");
                foreach (XmlNode innerFileInfo in pageLayouts)
                {
                    string name = innerFileInfo.Attributes["name"].Value;
                    string folder = innerFileInfo.Attributes["folder"].Value.TrimEnd(SPWrapperBase.TrimChars);
                    string publishingAssociatedContentType = innerFileInfo.Attributes["publishingAssociatedContentType"].Value;
                    string title = innerFileInfo.Attributes["title"].Value;
                    this.UploadPageLayout(context, name, folder, title, publishingAssociatedContentType);
                }
            }
        }

        private void CreateZenlatroIgniteContentType(ClientContext ctx)
        {
            var contentTypeId = "0x010100C568DB52D9D0A14D9B2FDCC96666E9F2007948130EC3DB064584E219954237AF39002C646921DEB14195B1E318F903889C66";
            var contentType = "ZenlatroDWP";
            var web = this.GetWeb(ctx);
            // The check is by name only, so an existing type with this name but a different id is
            // left alone and no duplicate is created.
            if (!web.ContentTypeExistsByName(contentType, false)) web.CreateContentType(contentType, contentTypeId, "Zenlatro Content Types");
        }

        protected void SetPageLayoutMetadata(Web web, Microsoft.SharePoint.Client.File uploadFile, string title, string publishingAssociatedContentType)
        {
            string parentContentTypeId = "0x01010007FF3E057FA8AB4AA42FCB67B453FFC100E214EEE741181F4E9F7ACC43278EE811";
            var ctypCol = web.GetCatalog((int)ListTemplateType.MasterPageCatalog);
            web.Context.Load(ctypCol, g => g.ContentTypes);

            web.Context.ExecuteQuery(string.Empty);
            // Picks the first catalog content type whose id starts with the parent id, which is
            // one derived from it. If none matches, FirstOrDefault returns null and reading
            // StringId throws.
            string contentTypeId = ctypCol.ContentTypes.FirstOrDefault(ct => ct.StringId.StartsWith(parentContentTypeId)).StringId;
            ListItem currentItem = uploadFile.ListItemAllFields;
            web.Context.Load(currentItem);
            currentItem["ContentTypeId"] = contentTypeId;
            currentItem["Title"] = title;
            currentItem["PublishingAssociatedContentType"] = publishingAssociatedContentType;
            currentItem.Update();
            web.Context.ExecuteQuery(string.Empty);
        }
    }
}
