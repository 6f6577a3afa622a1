/*
 * Reads and rewrites the DSS configuration XML for one site, which is loaded and saved through
 * AppManager.DssConfig. Each method works on the app elements under
 * /configuration/sites/site[@id]/apps, keeping only the apps element whose type is
 * AppTypes.Content. NeedsUpgrade reports whether any app lacks an appid, lacks a location/list id,
 * or has an appid that is not a GUID. Upgrade writes a backup of the untouched document, moves
 * each app's id onto its location/list element, assigns fresh GUID appids and saves the result.
 * Remove deletes a single app by its appid from the current site's configuration. Every method
 * logs exceptions and does not rethrow them.
 */
using Zenlatro.Common;
using static Zenlatro.Logging.TraceEvents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Zenlatro.Interchange.Core
{
    public class DssConfigService
    {
        public static bool NeedsUpgrade(string checkSiteId = null)
        {
            try
            {
                // A null or empty argument falls back to the root site's piped id. The list holds
                // just this one site, so the loop below runs once.
                var siteId = string.IsNullOrEmpty(checkSiteId) ? Utilities.CoreUtility.GetPipedSiteIdWebIdForRoot() : checkSiteId;
                var sites = new List<string> { siteId };

                foreach (var site in sites)
                {
                    var config = AppManager.DssConfig.Get(site);
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(config);
                    if (xDoc != null)
                    {
                        // The site element is matched on the web id taken from the piped site id.
                        // Both that id and the type text are joined straight into the XPath
                        // string.
                        XmlNodeList contentAppsNode = xDoc.SelectNodes(@"/configuration/sites/site[@id='" + Utilities.CoreUtility.GetWebIdFromPipedFormat(site) + "']/apps[@type='" + string.Format(AppTypes.Content.ToString(), StringComparison.InvariantCultureIgnoreCase) + "']");
                        foreach (XmlNode node in contentAppsNode)
                        {


                            XmlNodeList appNodes = node.SelectNodes("app");
                            foreach (XmlNode app in appNodes)
                            {
                                XmlAttribute idAttribute = app.Attributes["appid"];
                                XmlNode listIdAttribute = app.SelectSingleNode("location/list/@id");

                                // Returns at the first app that lacks either value, without
                                // scanning the rest.
                                if (idAttribute == null || listIdAttribute == null)
                                {
                                    return true;
                                }

                                // An appid that is present but that Guid.TryParse rejects, such as
                                // "12", also means an upgrade is needed.
                                if (!IsValidGuid(idAttribute.Value))
                                {
                                    return true;
                                }
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {

                Log.Error($"Error Writing to configuration file. {ex}");
                
            }
            // This is reached when every app passes, and also after a logged exception. A config
            // that fails to load therefore reads as needing no upgrade.
            return false;
        }

        public static void Upgrade(string upgradeSiteId = null)
        {
            try
            {
                var siteId = string.IsNullOrEmpty(upgradeSiteId) ? Utilities.CoreUtility.GetPipedSiteIdWebIdForRoot() : upgradeSiteId;
                var sites = new List<string> { siteId };

                foreach (var site in sites)
                {
                    var config = AppManager.DssConfig.Get(site);
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(config);
                    

                    //save as a backup file
                    string upgradeTempFile = Path.Combine(Zenlatro.Common.AppSettings.TempUploadPath, "dsscopy." + site.Replace("|", "_") + ".config");
                    // The backup goes to TempUploadPath, with the pipe in the site id replaced.
                    // For example, site "a|b" gives "dsscopy.a_b.config". Any older backup is
                    // deleted first, and the copy is saved before any change below, so it holds
                    // the config as loaded.
                    if (File.Exists(upgradeTempFile))
                    {
                        File.Delete(upgradeTempFile);
                    }

                    //save backup
                    xDoc.Save(upgradeTempFile);

                    if (xDoc != null)
                    {
                        XmlNodeList contentAppsNode = xDoc.SelectNodes(@"/configuration/sites/site[@id='" + Utilities.CoreUtility.GetWebIdFromPipedFormat(site) + "']/apps[@type='" + string.Format(AppTypes.Content.ToString(), StringComparison.InvariantCultureIgnoreCase) + "']");
                        foreach (XmlNode node in contentAppsNode)
                        {

                            XmlNodeList appNodes = node.SelectNodes("app");
                            foreach (XmlNode app in appNodes)
                            {
                                // The list node is fetched separately from its id attribute
                                // because the id may be missing and would then need to be attached
                                // to this element.
                                XmlNode listIdAttribute = app.SelectSingleNode("location/list/@id");
                                XmlNode listNode = app.SelectSingleNode("location/list");

                                // location list id
                                if (listIdAttribute == null)
                                {
                                    // This branch runs only when location/list has no id. The
                                    // app's own id, or the Guid.Empty string if the app has none,
                                    // becomes the list id.
                                    XmlAttribute attrib = xDoc.CreateAttribute("id");
                                    // set the listId attribute value.
                                    // Used to already have app id as list id
                                    string id = app.Attributes["id"] == null ? Guid.Empty.ToString() : app.Attributes["id"].Value;
                                    attrib.Value = id;
                                    // add the attribute to the existing location list
                                    listNode.Attributes.Append(attrib);
                                    // remove id attribute in app node
                                    app.Attributes.Remove(app.Attributes["id"]);
                                }

                                // update the app id with the new guid
                                if (app.Attributes["appid"] == null)
                                {
                                    // An app with no appid, or one that is not a GUID, gets a fresh
                                    // appid; valid instance ids are kept.
                                    XmlAttribute attrib = xDoc.CreateAttribute("appid");
                                    attrib.Value = Guid.NewGuid().ToString();
                                    app.Attributes.Append(attrib);
                                }
                                else if (!IsValidGuid(app.Attributes["appid"].Value))
                                {
                                    // An appid that does not parse is overwritten in place rather
                                    // than removed and re-added.
                                    app.Attributes["appid"].Value = Guid.NewGuid().ToString(); 
                                }
                            }

                        }

                        // The whole document is saved once, after every app is processed, even if
                        // nothing changed.
                        AppManager.DssConfig.Save(xDoc, site);

                    }
                }


            }
            catch (Exception ex)
            {

                Log.Error($"Error Writing to configuration file. {ex}");
            }
        }

        public static void Remove(string appinstanceId)
        {
            try
            {
                // Unlike the other two methods, this one always uses the current site's piped id,
                // not the root's, and takes no site argument.
                string siteId = Core.Utilities.CoreUtility.GetPipedSiteIdWebId();
                var config = AppManager.DssConfig.Get(siteId);
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(config);
                if (xDoc != null)
                {
                    XmlNodeList contentAppsNode = xDoc.SelectNodes(@"/configuration/sites/site[@id='" + Utilities.CoreUtility.GetWebIdFromPipedFormat(siteId) + "']/apps[@type='" + string.Format(AppTypes.Content.ToString(), StringComparison.InvariantCultureIgnoreCase) + "']");
                    foreach (XmlNode node in contentAppsNode)
                    {

                        //config node
                        XmlNode appNode = node.SelectSingleNode("app[@appid='" + appinstanceId + "']");
                        if (appNode != null && appNode.ParentNode != null)
                        {
                            appNode.ParentNode.RemoveChild(appNode);
                            // Stops after the first match, so at most one app is removed even if
                            // several content groups hold that appid.
                            break;
                        }
                    }

                    //save to files
                    AppManager.DssConfig.Save(xDoc, siteId);
                }
            }
            catch (Exception ex)
            {
                
                Log.Error($"Removing app from configuration file failed. {ex}");
            }
        }


        private static bool IsValidGuid(string str)
        {
            // Guid.TryParse accepts the usual GUID text forms, such as with or without hyphens or
            // braces.
            return Guid.TryParse(str, out _);
        }
    }

}
