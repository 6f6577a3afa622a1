/*
 * Extension methods that keep an XML cache of widget data. Some build unattached XmlElement nodes
 * from widget instances, page widgets, widget definitions and pages; others delete WidgetInstance
 * elements from a cache document by instance and site id. The builders nest: a page object node
 * holds one PageVersion node per version, and each version holds a PageWidgets container with one
 * WidgetInstance node per page widget. Every builder creates its element through the XmlDocument
 * passed in, but the caller must append the returned element. The definition builder also fetches
 * each widget's script and stylesheet from the root site and embeds them as Base64 in CDATA
 * sections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml;
using Zenlatro.Interchange.Core.Entities.Connector;
using Zenlatro.Logging;
using Newtonsoft.Json;
using Zenlatro.Interchange.Services.Core;

namespace Zenlatro.Interchange.Services
{
    public static class CacheXmlExtensions
    {
        #region Lookup and Remove from Cache XmlDocument

        /// <summary>
        /// For each instance, deletes every WidgetInstance element at any depth whose
        /// WidgetInstanceId and SiteId attributes both match. Instances with no match are skipped,
        /// and an empty list changes nothing.
        /// </summary>
        public static void RemoveInstances(this XmlDocument cacheDocument, List<WidgetInstance> widgetInstances)
        {
            foreach (WidgetInstance unit in widgetInstances)
            {
                TraceEvents.Log.Debug(
                    "WriteWidgetInstancesToCache(partial cache update): WidgetInstanceId =>" +
                    unit.WidgetInstanceId + " SiteId =>" + unit.SiteId);
                XmlNodeList oldWidgets =
                    cacheDocument.SelectNodes("//WidgetInstance[@WidgetInstanceId='" + unit.WidgetInstanceId +
                                              "' and @SiteId='" + unit.SiteId + "']");
                for (int i = 0; i < oldWidgets.Count; i++)
                {
                    // The ID attribute is read only for the log line, so each matched element is
                    // expected to carry one, as nodes from CreateWidgetInstanceNode do.
                    TraceEvents.Log.Debug(
                        "WriteWidgetInstancesToCache(partial cache update): RemoveChild Node ID=>" +
                        oldWidgets[i].Attributes["ID"].Value);
                    // Each match is detached from its own parent, so a match is removed however
                    // deeply it is nested.
                    oldWidgets[i].ParentNode.RemoveChild(oldWidgets[i]);
                }
            }
        }

        /// <summary>
        /// Wraps the single instance in a one-item list and uses the list overload, so the matching
        /// rules are the same.
        /// </summary>
        public static void RemoveInstance(this XmlDocument cacheDocument, WidgetInstance widgetInstance)
        {
            cacheDocument.RemoveInstances(new List<WidgetInstance> { widgetInstance });
        }

        /// <summary>
        /// Matches on SiteId alone, so every cached instance of the site is dropped whatever its
        /// instance id. The log label marks this as the full-update path, unlike the per-instance
        /// partial one.
        /// </summary>
        public static void RemoveInstances(this XmlDocument cacheDocument, string siteId)
        {
            TraceEvents.Log.Debug("WriteWidgetInstancesToCache(full cache update): SiteId =>" + siteId);
            XmlNodeList oldWidgets = cacheDocument.SelectNodes("//WidgetInstance[@SiteId='" + siteId + "']");
            for (int i = 0; i < oldWidgets.Count; i++)
            {
                TraceEvents.Log.Debug(
                    "WriteWidgetInstancesToCache(full cache update): RemoveChild Node ID=>" +
                    oldWidgets[i].Attributes["ID"].Value);
                oldWidgets[i].ParentNode.RemoveChild(oldWidgets[i]);
            }
        }

        #endregion Lookup and Remove from Cache XmlDocument

        #region XML Node Creation

        /// <summary>
        /// Method to create an XML Node from a WidgetInstance
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="instanceXmlDocument"></param>
        /// <returns></returns>
        public static XmlElement CreateWidgetInstanceNode(this WidgetInstance instance, XmlDocument instanceXmlDocument)
        {
            // Holds the full attribute set that the removal methods match on (WidgetInstanceId,
            // SiteId) plus ID for logging. Only the three Ak values are coalesced to an empty
            // string.
            XmlElement widgetInstance = instanceXmlDocument.CreateElement("WidgetInstance");
            widgetInstance.SetAttribute("ID", instance.ID);
            widgetInstance.SetAttribute("Title", instance.Title);
            widgetInstance.SetAttribute("SiteId", instance.SiteId);
            widgetInstance.SetAttribute("WidgetName", instance.WidgetName);
            widgetInstance.SetAttribute("WidgetClass", instance.WidgetClass);
            widgetInstance.SetAttribute("WidgetInstanceId", instance.WidgetInstanceId);
            widgetInstance.SetAttribute("WidgetProperties", instance.WidgetProperties);
            widgetInstance.SetAttribute("WidgetOptions", instance.WidgetOptions);
            widgetInstance.SetAttribute("WidgetPriority", instance.WidgetPriority);
            // Written as its ToString text; for a bool this is "True" or "False".
            widgetInstance.SetAttribute("IsModified", instance.IsModified.ToString());
            widgetInstance.SetAttribute("WidgetIcon", instance.WidgetIcon);
            widgetInstance.SetAttribute("WidgetDescription", instance.WidgetDescription);
            widgetInstance.SetAttribute("AkId", instance.AkId ?? "");
            widgetInstance.SetAttribute("AkLanguageId", instance.AkLanguageId ?? "");
            widgetInstance.SetAttribute("AkLanguageCode", instance.AkLanguageCode ?? "");

            return widgetInstance;
        }

        /// <summary>
        /// Method to create an XML Node for a Page-level Widget Instance
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="instanceXmlDocument"></param>
        /// <returns></returns>
        public static XmlElement CreatePageWidgetInstanceNode(this PageWidgetItem instance, XmlDocument instanceXmlDocument)
        {
            // Uses the same element name as CreateWidgetInstanceNode but has no ID or SiteId
            // attribute. Instead it records page placement (page, layout, container, zone, grid,
            // order, version), so the SiteId-based removal queries never select these nodes.
            XmlElement widgetInstance = instanceXmlDocument.CreateElement("WidgetInstance");
            widgetInstance.SetAttribute("Title", instance.Title);
            widgetInstance.SetAttribute("WidgetName", instance.WidgetName);
            widgetInstance.SetAttribute("VirtualWidgetInstanceId", instance.VirtualWidgetInstanceId);
            widgetInstance.SetAttribute("WidgetInstanceId", instance.WidgetInstanceId);
            widgetInstance.SetAttribute("WidgetProperties", instance.WidgetProperties);
            widgetInstance.SetAttribute("WidgetIcon", instance.WidgetIcon);
            widgetInstance.SetAttribute("WidgetDescription", instance.WidgetDescription);
            widgetInstance.SetAttribute("PageId", instance.PageId);
            widgetInstance.SetAttribute("LayoutId", instance.LayoutId);
            widgetInstance.SetAttribute("ContainerId", instance.ContainerId);
            widgetInstance.SetAttribute("ZoneId", instance.ZoneId);
            widgetInstance.SetAttribute("Grid", instance.Grid);
            widgetInstance.SetAttribute("DisplayOrder", instance.DisplayOrder);
            widgetInstance.SetAttribute("WidgetOptions", instance.WidgetOptions);
            widgetInstance.SetAttribute("PageVersionId", instance.PageVersionId);

            return widgetInstance;
        }

        /// <summary>
        /// Method to create an XML Node from a WidgetDefinition
        /// </summary>
        /// <param name="definition"></param>
        /// <param name="definitionXmlDocument"></param>
        /// <returns></returns>
        public static XmlElement CreateWidgetDefinitionNode(this WidgetDefinition definition, XmlDocument definitionXmlDocument, ContentTypeService service)
        {
            // The raw WidgetJS and WidgetCSS JSON strings are kept as attributes, and the fetched
            // file contents are added below as child CDATA sections.
            XmlElement widgetDefinition = definitionXmlDocument.CreateElement("WidgetDefinition");
            widgetDefinition.SetAttribute("ID", definition.ID);
            widgetDefinition.SetAttribute("Title", definition.Title);
            widgetDefinition.SetAttribute("WidgetName", definition.WidgetName);
            widgetDefinition.SetAttribute("WidgetIcon", definition.WidgetIcon);
            widgetDefinition.SetAttribute("WidgetDescription", definition.WidgetDescription);
            widgetDefinition.SetAttribute("WidgetVersion", definition.WidgetVersion);
            widgetDefinition.SetAttribute("WidgetClass", definition.WidgetClass);
            widgetDefinition.SetAttribute("WidgetProperties", definition.WidgetProperties);
            widgetDefinition.SetAttribute("WidgetJS", definition.WidgetJS);
            widgetDefinition.SetAttribute("WidgetCSS", definition.WidgetCSS);
            widgetDefinition.SetAttribute("WidgetContentTypes", definition.WidgetContentTypes);

            ConfigurationService c = new ConfigurationService();

            // The root site URL is resolved once and shared by the script and stylesheet fetches.
            // It is computed even when neither is set.
            string rootSite = c.ResolveCentralSiteUrl(service.GetRootSiteUrl());


            if (!string.IsNullOrEmpty(definition.WidgetJS))
            {
                string widget = string.Empty;
                string errMessage = string.Empty;
                try
                {
                    // WidgetJS must be a JSON array whose first element has a WidgetFileUrl, and
                    // only that first file is fetched. For example, [{"WidgetFileUrl":"/w.js"}]
                    // fetches rootSite + "/w.js". Bad JSON, an empty array or a failed fetch all
                    // land in the catch, which keeps the stack trace and message.
                    dynamic definitionFileJson = JsonConvert.DeserializeObject(definition.WidgetJS);
                    widget = service.GetTemplateHtml(rootSite + definitionFileJson[0].WidgetFileUrl);
                }
                catch (Exception ex)
                {
                    errMessage = ex.StackTrace + "=====>" + ex.Message;
                }

                // A failed or empty fetch becomes a script block comment naming the widget and the
                // error, so the section is never empty.
                if (string.IsNullOrEmpty(widget))
                {
                    widget = "/*  ERROR or BLANK " + definition.WidgetName + ":" + errMessage + " */";
                }

                TraceEvents.Log.Debug("CreateCDataSection WebUtility.HtmlEncode: " + widget);

                // The text is UTF-8 encoded, then Base64. The CDATA holds only Base64 characters
                // and can never contain the "]]>" terminator, so readers must decode Base64 and
                // then UTF-8.
                XmlCDataSection widgetJsSection = definitionXmlDocument.CreateCDataSection(Convert.ToBase64String(Encoding.UTF8.GetBytes(widget)));
                // The sections carry no label, so order tells them apart: the script section comes
                // first and the stylesheet second. When WidgetJS is empty, the only section is the
                // stylesheet.
                widgetDefinition.AppendChild(widgetJsSection);
            }


            if (!string.IsNullOrEmpty(definition.WidgetCSS))
            {
                string css = string.Empty;

                try
                {
                    // Same first-array-entry rule as the script. Here errors are dropped with no
                    // detail, and a failure falls back to a plain "BLANK" comment.
                    dynamic definitionFileJson = JsonConvert.DeserializeObject(definition.WidgetCSS);
                    css = service.GetTemplateHtml(rootSite + definitionFileJson[0].WidgetFileUrl);
                }
                catch (Exception)
                {
                }

                if (string.IsNullOrEmpty(css))
                {
                    css = "/*  BLANK */";
                }

                XmlCDataSection widgetCssSection = definitionXmlDocument.CreateCDataSection(Convert.ToBase64String(Encoding.UTF8.GetBytes(css)));
                widgetDefinition.AppendChild(widgetCssSection);
            }


            return widgetDefinition;
        }

        /// <summary>
        /// Method to create an XML Node for a PageVersion
        /// </summary>
        /// <param name="pageVersion"></param>
        /// <param name="instanceXmlDocument"></param>
        /// <returns></returns>
        public static XmlElement CreatePageVersionNode(this PageVersion pageVersion, XmlDocument instanceXmlDocument)
        {
            XmlElement pageVersionInstance = instanceXmlDocument.CreateElement("PageVersion");
            pageVersionInstance.SetAttribute("PageId", pageVersion.PageId);
            pageVersionInstance.SetAttribute("PageVersionId", pageVersion.PageVersionId);
            pageVersionInstance.SetAttribute("PageVersionName", pageVersion.PageVersionName);
            pageVersionInstance.SetAttribute("PageVersionDescription", pageVersion.PageVersionDescription);
            pageVersionInstance.SetAttribute("PageVersionPriorityGroup", pageVersion.PageVersionPriorityGroup);
            // Written as its ToString text, for example "True".
            pageVersionInstance.SetAttribute("IsActive", pageVersion.IsActive.ToString());

            // The container is added only for a non-null list; an empty list still produces an
            // empty PageWidgets element. The container repeats PageId and PageVersionId from its
            // parent.
            if (pageVersion.PageWidgets != null)
            {
                XmlElement widgetInstances = instanceXmlDocument.CreateElement("PageWidgets");
                widgetInstances.SetAttribute("PageId", pageVersion.PageId);
                widgetInstances.SetAttribute("PageVersionId", pageVersion.PageVersionId);
                
                foreach (var widget in pageVersion.PageWidgets)
                {
                    widgetInstances.AppendChild(widget.CreatePageWidgetInstanceNode(instanceXmlDocument));
                }

                pageVersionInstance.AppendChild(widgetInstances);
            }

            return pageVersionInstance;
        }

        /// <summary>
        /// Method to create an XML Node for a PageObject
        /// </summary>
        /// <param name="pageWidgetMap"></param>
        /// <param name="objectXmlDocument"></param>
        /// <returns></returns>
        public static XmlElement CreatePageObjectNode(this PageWidgetMap pageWidgetMap, XmlDocument objectXmlDocument)
        {
            // Stays null when the map has no Page, so callers must check the result before
            // appending it.
            XmlElement pageInstance = null;
            PageObject pageObject = pageWidgetMap.Page;
            if (pageObject != null)
            {
                pageInstance = objectXmlDocument.CreateElement("PageObject");
                pageInstance.SetAttribute("Id", pageObject.Id);
                pageInstance.SetAttribute("PageId", pageObject.PageId);
                pageInstance.SetAttribute("PageTitle", pageObject.PageTitle);
                pageInstance.SetAttribute("PageUrl", pageObject.PageUrl);
                pageInstance.SetAttribute("PageProperties", pageObject.PageProperties);
                pageInstance.SetAttribute("PageType", pageObject.PageType);
                pageInstance.SetAttribute("PageTypeListName", pageObject.PageTypeListName);
                pageInstance.SetAttribute("PageTypeColumns", pageObject.PageTypeColumns);
                pageInstance.SetAttribute("IsPagePermissionUnique", pageObject.IsPagePermissionUnique.ToString());
                pageInstance.SetAttribute("PagePermissions", pageObject.PagePermissions);
                pageInstance.SetAttribute("ModifiedByUser", pageObject.ModifiedByUser);
                pageInstance.SetAttribute("ModifiedDate", pageObject.ModifiedDate.ToString());
                pageInstance.SetAttribute("SiteId", pageObject.SiteId);
                pageInstance.SetAttribute("PagePriorityGroups", pageObject.PagePriorityGroups);

                // PageTypeData is a JSON object of string pairs that becomes extra attributes on
                // the element. For example, {"Region":"EU"} adds Region="EU", and a null value
                // becomes "". These run after the fixed attributes, so a key such as "PageTitle"
                // overwrites that attribute.
                if (!string.IsNullOrEmpty(pageObject.PageTypeData))
                {
                    Dictionary<string, string> pageData = JsonConvert.DeserializeObject<Dictionary<string, string>>(pageObject.PageTypeData);
                    foreach (string key in pageData.Keys)
                    {
                        pageInstance.SetAttribute(key, pageData[key] ?? "");
                    }
                }

                // Version nodes are appended straight under PageObject, in list order, after the
                // PageTypeData attributes are set.
                if (pageWidgetMap.Page.Versions != null)
                {
                    foreach (var pageVersion in pageWidgetMap.Page.Versions)
                    {
                        pageInstance.AppendChild(pageVersion.CreatePageVersionNode(objectXmlDocument));
                    }
                }
            }

            return pageInstance;
        }

        #endregion XML Node Creation
    }
}
