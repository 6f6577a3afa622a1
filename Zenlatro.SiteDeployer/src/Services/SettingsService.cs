using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Publishing;
using Zenlatro.SiteDeployer.Common;
using Newtonsoft.Json;
using Xml = System.Xml;
using Microsoft.SharePoint.Client.Taxonomy;
using Newtonsoft.Json.Linq;
namespace Zenlatro.SiteDeployer.Services
{
    public class SettingsService : SPWrapperBase
    {
        public string AssetDirectory { get; set; }

        public void SetHomePage(string homepage)
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);
                    var rootFolder = web.RootFolder;
                    rootFolder.WelcomePage = homepage;
                    rootFolder.Update();
                    web.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        public void SetWelcomePage()
        {
            string homepage = "Pages/Home.aspx";

            string homepageFolder = Path.Combine(EnvironmentPath, "SiteDefinitions", AssetDirectory, "homepage");
            Console.WriteLine("SetWelcomePage()");
            if (Directory.Exists(homepageFolder))
            {
                Console.WriteLine("Found 'HomePage' folder");
                if (System.IO.File.Exists(Path.Combine(homepageFolder, "elements.json".ToLower())))
                {
                    Console.WriteLine("Found 'elements.json' file");
                    var elementfile = Directory.GetFiles(homepageFolder, "elements.json".ToLower()).FirstOrDefault();
                    WelcomePageModel welcomepage = elementfile != null
                        ? JsonConvert.DeserializeObject<WelcomePageModel>(System.IO.File.ReadAllText(elementfile))
                        : new WelcomePageModel();
                    homepage = welcomepage.homepage;
                }
                else
                {
                    Console.WriteLine("Found 'elements.json' file not found using '" + homepage + "'");
                }
            }

            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);
                    var rootFolder = web.RootFolder;
                    rootFolder.WelcomePage = homepage;
                    rootFolder.Update();
                    web.Update();
                    ctx.ExecuteQuery(string.Empty);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error Setting Welcomepage " + e.Message);
            }
        }

        public void SetSiteProperties()
        {
            try
            {
                Dictionary<string, string> properties = GetSiteProperties();
                using (var ctx = GetConsoleClientContext())
                {
                    AddSiteProperties(ctx, properties);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public string GetServerRelativeUrl()
        {
            try
            {
                using (var ctx = GetConsoleClientContext())
                {
                    var web = GetWeb(ctx);
                    ctx.ExecuteQuery(string.Empty);
                    return web.ServerRelativeUrl;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return string.Empty;
            }
        }
        private void AddSiteProperties(ClientContext ctx, Dictionary<string, string> props)
        {
            try
            {
                var web = GetWeb(ctx);
                ctx.Load(web);
                ctx.Load(web.AllProperties);
                ctx.ExecuteQuery(string.Empty);
                foreach (var prop in props)
                {
                    var key = prop.Key;
                    var value = prop.Value;
                    web.AllProperties[key] = value;
                }
                web.Update();
                ctx.ExecuteQuery(string.Empty);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        private Dictionary<string, string> GetSiteProperties()
        {
            var returnDict = new Dictionary<string, string>();
            try
            {
                var path = this.EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\SiteProperties\\properties.xml";
                Xml.XmlDocument xmlDoc = new Xml.XmlDocument();
                var xml = System.IO.File.ReadAllText(path);
                xmlDoc.LoadXml(xml); //load the XmlDocument with the XML.
                string xpath = "/sites/site/property";
                Xml.XmlNodeList xmlNode = xmlDoc.SelectNodes(xpath);
                foreach (Xml.XmlNode node in xmlNode)
                {
                    var name = node.Attributes["name"] != null
                        ? node.Attributes["name"].Value
                        : node.Attributes["Name"]?.Value;
                    var value = node.Attributes["value"] != null
                        ? node.Attributes["value"].Value
                        : node.Attributes["value"]?.Value;
                    if (!returnDict.ContainsKey(name))
                    {
                        returnDict.Add(name, value);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return returnDict;
        }

        public void SetListSettings()
        {
            try
            {
                List<ListPropertiesData> listSettings = GetListSettings();
                using (var ctx = GetConsoleClientContext())
                {
                    SetListSetting(ctx, listSettings);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        private List<ListPropertiesData> GetListSettings()
        {
            var returnList = new List<ListPropertiesData>();
            try
            {
                var path = this.EnvironmentPath + "SiteDefinitions\\" + AssetDirectory + "\\ListSettings\\update.xml";
                Xml.XmlDocument xmlDoc = new Xml.XmlDocument();
                var xml = System.IO.File.ReadAllText(path);
                xmlDoc.LoadXml(xml); //load the XmlDocument with the XML.
                string xpath = "/lists/list";
                Xml.XmlNodeList xmlnode = xmlDoc.SelectNodes(xpath);
                foreach (Xml.XmlNode node in xmlnode)
                {
                    var name = node.Attributes["name"] != null ? node.Attributes["name"].Value : node.Attributes["Name"]?.Value;
                    var list = new ListPropertiesData { Name = name };
                    if (node.Attributes != null && node.Attributes["attachments"] != null)
                    {
                        list.SetAttachments = true;
                        var attachments = node.Attributes["attachments"] != null ? node.Attributes["attachments"].Value : node.Attributes["attachments"]?.Value;
                        list.Attachments = attachments.Equals("true", StringComparison.InvariantCultureIgnoreCase);
                    }
                    if (node.Attributes != null && node.Attributes["noCrawl"] != null)
                    {
                        list.SetNoCrawl = true;
                        var nocrawl = node.Attributes["noCrawl"] != null ? node.Attributes["noCrawl"].Value : node.Attributes["noCrawl"]?.Value;
                        list.NoCrawl = nocrawl.Equals("true", StringComparison.InvariantCultureIgnoreCase);
                    }
                    if (node.Attributes != null && node.Attributes["contentType"] != null)
                    {
                        list.SetContentType = true;
                        var contentType = node.Attributes["contentType"] != null ? node.Attributes["contentType"].Value : node.Attributes["contentType"]?.Value;
                        list.ContentTypes = contentType.Split(',').ToList();
                    }
                    if (node.Attributes != null && node.Attributes["moderation"] != null)
                    {
                        list.SetModeration = true;
                        var moderation = node.Attributes["moderation"] != null ? node.Attributes["moderation"].Value : node.Attributes["moderation"]?.Value;
                        list.Moderation = moderation.Equals("true", StringComparison.InvariantCultureIgnoreCase);
                    }
                    if (node.Attributes != null && node.Attributes["majorversion"] != null)
                    {
                        list.SetMajorVersion = true;
                        var majorversion = node.Attributes["majorversion"] != null ? node.Attributes["majorversion"].Value : node.Attributes["majorversion"]?.Value;
                        list.MajorVersion = majorversion.Equals("true", StringComparison.InvariantCultureIgnoreCase);
                    }
                    returnList.Add(list);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return returnList;
        }
        private void SetListSetting(ClientContext ctx, List<ListPropertiesData> list)
        {
            var web = GetWeb(ctx);
            ctx.Load(web);
            ctx.Load(web.Lists);
            ctx.ExecuteQuery();
            foreach (var listProperties in list)
            {
                try
                {
                    var listObj = web.Lists.GetByTitle(listProperties.Name);
                    ctx.Load(listObj);
                    if (listObj != null)
                    {
                        if (listProperties.SetAttachments)
                        {
                            listObj.EnableAttachments = listProperties.Attachments;
                        }

                        if (listProperties.SetNoCrawl)
                        {
                            listObj.NoCrawl = listProperties.NoCrawl;
                        }

                        if (listProperties.SetModeration)
                        {
                            listObj.EnableModeration = listProperties.Moderation;
                        }

                        if (listProperties.SetMajorVersion)
                        {
                            listObj.EnableVersioning = listProperties.MajorVersion;
                        }

                        listObj.Update();
                        ctx.ExecuteQuery();
                        if (listProperties.SetContentType)
                        {
                            ctx.Load(listObj.ContentTypes);
                            ctx.ExecuteQuery();
                            for (int j = 0; j < listProperties.ContentTypes.Count; j++)
                            {
                                var contentTypeName = listProperties.ContentTypes[j];
                                var settoDefault = false;
                                if (j == listProperties.ContentTypes.Count - 1)
                                {
                                    settoDefault = true;
                                }

                                AddContentTypeToList(ctx, contentTypeName, listObj, settoDefault);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                }
            }
        }
        private void AddContentTypeToList(ClientContext ctx, string contentTypeName, List newList, bool setDefaultContentType = true)
        {
            Web web = GetWeb(ctx);
            newList.ContentTypesEnabled = true;
            newList.Update();
            try
            {

                //Get Current content type from Site
                var contentType = ctx.Web.GetContentTypeByName(contentTypeName);
                if (newList.ContentTypes.Cast<ContentType>().Where(i => i.Name == contentTypeName).Count() < 1)
                {
                    newList.ContentTypes.AddExistingContentType(contentType);
                    newList.Update();
                    ctx.Load(newList.ContentTypes);
                    ctx.ExecuteQuery();
                }
                if (setDefaultContentType)
                {
                    newList.SetDefaultContentTypeToList(contentType);
                    if (newList.ContentTypes.Count != 0)
                    {
                        IList<ContentTypeId> desiredContentOrder = new List<ContentTypeId>();
                        foreach (ContentType ct in newList.ContentTypes)
                        {
                            if (ct.Name != "Folder")
                            {
                                if (ct.Name == contentTypeName)
                                {
                                    desiredContentOrder.Insert(0, ct.Id);
                                }
                                else
                                {
                                    desiredContentOrder.Add(ct.Id);
                                }
                            }
                        }

                        newList.RootFolder.UniqueContentTypeOrder = desiredContentOrder;
                        newList.RootFolder.Update();
                        newList.Update();
                        ctx.ExecuteQuery();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }

        public class WelcomePageModel
        {
            public string homepage { get; set; }
        }
    }
}
