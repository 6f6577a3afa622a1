using static Zenlatro.Logging.TraceEvents;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using static Zenlatro.Common.AppManager;

namespace Zenlatro.Interchange.Services.CheckForUpdates
{
    public class InterChangeUpdate3_2_0_0 : InterChangeUpdate
    {
        public override void AddNewLists()
        {
            Log.Info("Adding new lists");

        }

        public override void UpdateExistingLists()
        {
            Log.Info("Updating existing lists");

            // The returned message is not used here, so only exceptions thrown from UpdateLists
            // reach the caller.
            UpdateQuickLinkLists();
        }

        public override void AddData()
        {
            Log.Info("Adding data");

        }

        public override void CleanUp()
        {
            Log.Info("Cleanup");
            
        }



        public string UpdateQuickLinkLists()
        {
            return UpdateLists("QuickLinks");
        }

        /// <summary>
        /// Returns the same success message however many fields were added, even when no named list
        /// exists; failures show only as exceptions, such as a missing Lists.xml when the
        /// FileStream opens.
        /// </summary>
        public string UpdateLists(string featureName)
        {


            string retVal = "Required lists successfully created.";
            string schemaFileName = "Lists.xml";
            string schemaFilePath = HttpUtility.MapPath("~/Features/" + featureName + "/" + schemaFileName);
            XmlDocument schemaDoc = new XmlDocument();
            // Opens the file read-only with FileShare.Read, so other readers of the schema are not
            // blocked while it loads.
            using (FileStream schemaFileStream = new FileStream(schemaFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                schemaDoc.Load(schemaFileStream);
            // Expects a root lists element with list children; each list holds ListNames/ListName
            // entries that name target lists, and Field elements that hold column XML.
            var schemaNodeList = schemaDoc.SelectNodes("/lists/list");
            if (schemaNodeList != null)
                foreach (XmlNode node in schemaNodeList.Cast<XmlNode>())
                {
                    var listNameNodes = node.SelectNodes("ListNames/ListName");
                    List<string> listNames = new List<string>();
                    if (listNameNodes != null && listNameNodes.Count > 0)
                    {
                        foreach (XmlNode listNameNode in listNameNodes.Cast<XmlNode>())
                        {
                            listNames.Add(listNameNode.InnerText);
                        }
                    }

                    List<string> fieldsToCreate = new List<string>();
                    var columnNodes = node.SelectNodes("Field");
                    // One client context is made for each schema list element, shared by every
                    // list name under it, and disposed after them.
                    using (ClientContext ctx = GetClientContext())
                    {
                        foreach (var listName in listNames)
                        {
                            // Cleared for each list name, because the same Field set is compared
                            // against each target list's own fields.
                            fieldsToCreate.Clear();
                            var targetWeb = GetWeb(ctx);
                            // Existence is checked through ContentTypeServiceInstance rather than
                            // this ctx; lists reported missing are skipped, not created.
                            bool listExists = ContentTypeServiceInstance.DoesListExists(listName, "", "");
                            if (listExists)
                            {

                                var targetList = targetWeb.Lists.GetByTitle(listName);
                                var targetFields = targetList.Fields;
                                ctx.Load(targetFields);
                                // The fields must be loaded and the query executed before their
                                // titles can be read below.
                                ctx.ExecuteQuery("InterChangeUpdate3_2_0_0.UpdateLists");

                                if (columnNodes != null)
                                    foreach (XmlNode columnNode in columnNodes.Cast<XmlNode>())
                                    {
                                        bool found = false;
                                        // Matching uses DisplayName when present, otherwise Name,
                                        // and compares it with the field Title using
                                        // case-sensitive ordinal Equals; for example, Name=Url
                                        // with DisplayName=Link matches a column titled Link but
                                        // not link.
                                        var displayName = columnNode.Attributes["Name"].Value;
                                        if (columnNode.Attributes["DisplayName"] != null)
                                        {
                                            displayName = columnNode.Attributes["DisplayName"].Value;
                                        }
                                        foreach (var field in targetFields)
                                        {
                                            string title = field.Title;
                                            if (title.Equals(displayName))
                                            {
                                                found = true;
                                                break;
                                            }
                                        }
                                        if (!found)
                                        {
                                            // OuterXml passes the whole Field element, with its
                                            // attributes and children, as the schema for
                                            // AddFieldAsXml.
                                            fieldsToCreate.Add(columnNode.OuterXml);
                                        }
                                    }
                                if (fieldsToCreate.Count > 0)
                                {
                                    foreach (var val in fieldsToCreate)
                                    {
                                        // Additions are queued and sent together by the single
                                        // ExecuteQuery below; the true argument adds each field to
                                        // the default view.
                                        targetList.Fields.AddFieldAsXml(val, true, AddFieldOptions.DefaultValue);
                                    }
                                    targetList.Update();
                                    // This second round trip happens only when at least one field
                                    // is missing, so a list already in sync costs one query.
                                    ctx.ExecuteQuery("InterChangeUpdate3_2_0_0.UpdateLists(2)");
                                }
                            }
                        }
                    }
                }
            return retVal;
        }
    }
}
