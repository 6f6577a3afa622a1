/*
 * Static helpers that read an app's XML configuration element into typed values, and that order
 * apps and shape them as JSON. Most Convert methods look for one named child of the app node and
 * build a new list or collection from its entries, returning an empty result when that child is
 * absent. Attributes are mostly read through .Value with no null check, so a required attribute
 * that is missing throws NullReferenceException instead of being skipped. The methods share no
 * state and can be called in any order. GetAppJson calls CreateAdminAppUrl to fill each app's uri.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Security;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Interchange.Core.Factory;
using Authorization = Zenlatro.Interchange.Core.Entities.Authorization;
using BrowseLinkType = Zenlatro.Interchange.Core.Enums.BrowseLinkType;
using FieldMappingType = Zenlatro.Interchange.Core.Enums.FieldMappingType;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;
using System.Xml.Linq;

namespace Zenlatro.Interchange.Core.Utilities
{
    /// <summary>
    /// The class has no fields, so each result depends only on the arguments and on the factory
    /// that ConvertCustomSettings calls.
    /// </summary>
    public static class AppUtility
    {
        /// <summary>
        /// Gets the default sort order for an app: the configured sort field for sliders, otherwise the title.
        /// </summary>
        /// <param name="appConfig"></param>
        /// <returns></returns>
        public static List<SortOrder> GetAppDefaultSortOrder(AppConfiguration appConfig)
        {
            List<SortOrder> retval;
            // The comparison is case-sensitive, so a type of "Slider" takes the title branch; a
            // null Type throws.
            if (appConfig.Type.Equals("slider"))
            {
                retval = new List<SortOrder>
                {
                    new SortOrder(GenericListPropertyExpression.GetStringProperty(appConfig.Settings["SortField"]), SortDirection.Ascending)
                };
            }
            else
            {
                retval = new List<SortOrder>
                {
#pragma warning disable 612, 618
                    new SortOrder(GenericListProperty.Title, SortDirection.Ascending)
#pragma warning restore 612, 618
                };
            }

            return retval;
        }

        public static string ConvertIconNode(XElement node)
        {
            string icon = "/images/app-icons/ak-app-default.png";
            // The null-conditional lets a null node fall through to the default icon, and a blank
            // or whitespace-only icon attribute does the same.
            if (node?.Attribute("icon") != null && node.Attribute("icon").Value.Trim().Length > 0)
            {
                icon = node.Attribute("icon").Value.Trim();
            }
            return icon;
        }

        public static string GetSmallIcon(string fullIcon)
        {
            string retVal = "/images/app-icons/ak-app-default-white.png";
            // Null or empty input gives the default white icon. A whitespace-only string passes
            // this check, trims to "", and returns "".
            if (!string.IsNullOrEmpty(fullIcon))
            {
                fullIcon = fullIcon.Trim();
                var iconParts = fullIcon.Split('/');
                // Only the last path segment is edited, so "/images/app-icons/news.png" becomes
                // "/images/app-icons/news-white.png" even if a folder name contains ".png". A name
                // without ".png" comes back unchanged.
                iconParts[iconParts.Length - 1] = iconParts[iconParts.Length - 1].Replace(".png", "-white.png");
                retVal = string.Join("/", iconParts);
            }
            return retVal;
        }

        public static string ConvertSmallIconNode(XElement node)
        {
            var icon = "/images/app-icons/ak-app-default-white.png";
            // Same rewrite as GetSmallIcon, but the node is dereferenced without a null check, so
            // a null node throws here, unlike in ConvertIconNode.
            if (node.Attribute("icon") != null && node.Attribute("icon").Value.Trim().Length > 0)
            {
                // we also want to grab the master icon here - we will just replace the .png with -white.png
                var masterIcon = node.Attribute("icon").Value.Trim();
                var iconParts = masterIcon.Split('/');
                iconParts[iconParts.Length - 1] = iconParts[iconParts.Length - 1].Replace(".png", "-white.png");
                icon = string.Join("/", iconParts);
            }
            return icon;
        }

        public static List<Authorization> ConvertAuthorizationsNode(XElement node)
        {
            var auths = new List<Authorization>();

            // With no authorization element, the result is empty. The whole roles value becomes
            // one role name: roles="A,B" yields a single Authorization for "A,B", not two.
            var authorizationElement = node.Element("authorization");
            if (authorizationElement != null)
            {
                // Every <allow> must have a roles attribute. Role names are HTML-decoded, so
                // "&amp;" in the XML becomes "&". Each role grants Read only.
                auths.AddRange(from child in authorizationElement.Elements("allow")
                               select child.Attribute("roles").Value.Trim()
                into roleName
                               select new Authorization(StandardPermission.Read, WebUtility.HtmlDecode(roleName)));
            }
            return auths;
        }

        public static List<string> ConvertLocationsNode(XElement node)
        {
            var sitelocs = new List<string>();
            // Each list element under location must carry a name attribute. Duplicate names are
            // kept, in document order.
            if (node.Element("location") != null)
            {
                sitelocs.AddRange(from child in node.Element("location").Elements("list")
                                  select child.Attribute("name").Value.Trim());
            }
            return sitelocs;
        }

        public static List<FieldMapping> ConvertFieldsNode(XElement node)
        {
            var fields = new List<FieldMapping>();
            if (node.Element("fields") != null)
            {
                // Every child element of fields is read, whatever its element name, and each one
                // must have a name attribute. The name value is used as written, without trimming.
                foreach (var field in node.Element("fields").Elements())
                {
                    if (field != null)
                    {
                        var fieldName = field.Attribute("name").Value;
                        var xelementType = field.Name.ToString();
                        // "type" and "field" are matched case-sensitively here, and any other
                        // element name maps to List. An element named "Field" therefore gets
                        // MappingType List, yet the case-insensitive test below still reads its
                        // attributes.
                        var mappingType = FieldMappingType.List;
                        switch (xelementType)
                        {
                            case "type":
                                mappingType = FieldMappingType.Type;
                                break;
                            case "field":
                                mappingType = FieldMappingType.Field;
                                break;
                        }
                        var required = false;
                        var validationString = "";
                        var hint = "";
                        var isMetadataField = false;
                        var isHidden = false;
                        var isAutoTranslate = false;
                        var displayOrder = "";
                        // Elements that are not fields keep the defaults above: not required,
                        // visible, empty validation and hint, display order 0.
                        if (xelementType.Equals("field", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Only an exact case-insensitive "true" counts, and the value is not
                            // trimmed, so " true" leaves the field optional.
                            required = field.Attribute("required") != null && field.Attribute("required").Value.Equals("true", StringComparison.InvariantCultureIgnoreCase);
                            validationString = field.Attribute("validation") != null ? field.Attribute("validation").Value.Trim() : "";
                            hint = field.Attribute("hint") != null ? field.Attribute("hint").Value.Trim() : "";
                            isMetadataField = field.Attribute("metadata") != null ? field.Attribute("metadata").Value.Trim().Equals("true", StringComparison.InvariantCultureIgnoreCase) : false;
                            // A field is hidden only when a display attribute is present and is
                            // not "true". display="false" or display="no" hides the field, and
                            // leaving display out shows it.
                            isHidden = field.Attribute("display") != null && !field.Attribute("display").Value.Trim().Equals("true", StringComparison.InvariantCultureIgnoreCase);
                            isAutoTranslate = field.Attribute("autotranslate") != null && field.Attribute("autotranslate").Value.Trim().Equals("true", StringComparison.InvariantCultureIgnoreCase);
                            displayOrder = field.Attribute("displayorder") != null ? field.Attribute("displayorder").Value.Trim() : "";

                        }
                        // A required field is never hidden: required="true" with display="false"
                        // gives IsHidden false. DisplayOrder is 0 when blank, and otherwise
                        // int.Parse throws on text such as "first" or on a number too large for
                        // int.
                        var newField = new FieldMapping()
                        {
                            Name = fieldName,
                            ValidationString = validationString,
                            Hint = hint,
                            IsMetaDataField = isMetadataField,
                            IsAutoTranslate = isAutoTranslate,
                            IsHidden = required != true && isHidden ? true : false,
                            IsRequired = required,
                            MappingType = mappingType,
                            DisplayOrder = string.IsNullOrEmpty(displayOrder) ? 0 : int.Parse(displayOrder)
                        };
                        fields.Add(newField);
                    }
                }
            }
            return fields;
        }

        public static NameValueCollection ConvertAppSettingsNode(XElement node, ApplicationConfiguration config, NameValueCollection globalSettings)
        {
            NameValueCollection appSettings = new NameValueCollection();
            // With no global settings, entries are added straight in. NameValueCollection.Add
            // keeps every value for a repeated key, so two entries with key "A" and values "1" and
            // "2" read back as "1,2".
            if (globalSettings == null)
            {
                if (node.Element("settings") != null)
                {
                    foreach (var app in node.Element("settings").Elements("add"))
                    {
                        var key = app.Attribute("key").Value.Trim();
                        var value = app.Attribute("value").Value.Trim();
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            // Blank keys are skipped, but the key and value attributes must both
                            // exist, or reading them throws.
                            appSettings.Add(key, value);
                        }
                    }
                }
            }
            else
            {
                // The copy means the overrides below change only this app's collection and leave
                // the caller's globalSettings untouched.
                appSettings = new NameValueCollection(globalSettings);
                if (node.Element("settings") != null)
                {
                    foreach (var app in node.Element("settings").Elements("add"))
                    {
                        var key = app.Attribute("key").Value.Trim();
                        var value = app.Attribute("value").Value.Trim();
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            // App entries override globals by replacing all values of an existing
                            // key. A key repeated in the app node is added once and then replaced,
                            // so the last value wins here, unlike in the branch above.
                            if (appSettings[key] != null)
                            {
                                appSettings[key] = value;
                            }
                            else
                            {
                                appSettings.Add(key, value);
                            }
                        }
                    }
                }
            }
            return appSettings;
        }

        public static List<CustomSettingsField> ConvertCustomSettings(XElement node)
        {
            var csFieldList = new List<CustomSettingsField>();
            // A null node gives an empty list.
            if (node != null)
            {

                var customSettingsNode = node.Element("customsettings");
                if (customSettingsNode != null)
                {
                    foreach (var csfield in customSettingsNode.Elements("add"))
                    {
                        // Each add element needs key, value and helptext attributes, or reading
                        // them throws. Entries with a blank key are dropped.
                        var key = csfield.Attribute("key").Value.Trim();
                        var value = csfield.Attribute("value").Value.Trim();
                        var helpText = csfield.Attribute("helptext").Value.Trim();
                        if (!string.IsNullOrWhiteSpace(key))
                        {
                            csFieldList.Add(new CustomSettingsField()
                            {
                                Name = key,
                                HelpText = helpText,
                                Value = value
                            });
                        }
                    }
                }
                else
                {
                    //Check if the app has any pre-defined custom fields
                    var appType = node.Attribute("type");
                    // Factory defaults are used only when there is no customsettings element at
                    // all. An empty customsettings element yields an empty list and no defaults,
                    // and the two sources are never merged.
                    if (appType != null)
                    {
                        //Build the list of pre-defined custom setting fields
                        csFieldList = ContentAppFactory.GetCustomSettings(appType.Value);
                    }
                }
            }
            return csFieldList;
        }

        /// <summary>
        /// Converts the Link Browsing node from the app.config and set's up a list
        /// of LinkResource.
        /// </summary>
        /// <param name="node">Link Browsing node from app.config</param>
        /// <returns>List of LinkResource objects. List could be empty.</returns>
        public static List<LinkResource> ConvertBrowseLinksNode(XElement node)
        {
            var links = new List<LinkResource>();
            if (node.Element("linkbrowsing") != null)
            {
                /* Example:
                    <linkbrowsing>
                        <add key="Link" listid="" friendlyurlcolumn="" />
                        <add key="Image" listid="" friendlyurlcolumn="" />
                        <add key="Video" listid="" friendlyurlcolumn="" />
                    </linkbrowsing>
                */
                foreach (var newlink in node.Element("linkbrowsing").Elements("add"))
                {
                    // The key is lowercased before trimming, so matching ignores case and
                    // surrounding spaces.
                    var type = newlink.Attribute("key").Value.ToLower().Trim();
                    // "link" and "video" pick their own types. Every other key, including "image"
                    // and any misspelling, becomes IMAGE.
                    var browseLink = type == "link" ? new BrowseLink(BrowseLinkType.LINK) :
                        type == "video" ? new BrowseLink(BrowseLinkType.VIDEO) : new BrowseLink(BrowseLinkType.IMAGE);

                    // Both listid and friendlyurlcolumn must be present but may be empty, as in
                    // the example above.
                    var list = newlink.Attribute("listid").Value.Trim(); // Reference List Id    
                    var friendlyurl = newlink.Attribute("friendlyurlcolumn").Value.Trim(); // Friendly URL field on the reference list

                    // Make the resource request for the content link picker
                    var linkResource = new LinkResource(browseLink, list, friendlyurl);

                    links.Add(linkResource);
                }
            }
            return links;
        }

        public static Dictionary<string, string> ConvertMappingsNode(XElement node)
        {
            Dictionary<string, string> mappings = new Dictionary<string, string>();
            if (node.Element("mappings") != null)
            {
                // Only elements named mapping are read. The for attribute gives the key, and the
                // element's trimmed text gives the value.
                var mapNodes = node.Element("mappings").Elements("mapping");

                /* Example:
                    <mappings>
                        <mapping for="_id">ID_PLACEHOLDER</mapping>                        
                        <mapping for="listid">LIST_ID_PLACEHOLDER</mapping>
                        <mapping for="ContentTypeId">CONTENT_TYPE_ID_PLACEHOLDER</mapping>             
                    </mappings>
                 */
                foreach (var attr in mapNodes)
                {
                    var map = attr.Name.ToString();
                    string name = "", attribute = "";
                    switch (map)
                    {
                        case "mapping":
                            // A missing or blank for attribute makes the name empty, and the check
                            // below then drops the entry.
                            name = attr.Attribute("for") != null ? attr.Attribute("for").Value.Trim() : "";
                            attribute = attr.Value.Trim();
                            break;
                        default:
                            break;
                    }
                    // Dictionary.Add throws ArgumentException when two mappings share the same for
                    // value. Keys are compared case-sensitively, so "listid" and "ListId" are both
                    // kept.
                    if (!string.IsNullOrWhiteSpace(name))
                        mappings.Add(name, attribute);
                }
            }
            return mappings;
        }

        public static List<Metadata> ConvertMetadataNode(XElement node)
        {
            var metaFields = new List<Metadata>();
            if (node.Element("fields") != null)
            {
                // Only elements named field are considered, so metadata flags on type or list
                // elements are ignored. The comparison trims and ignores case, so metadata=" TRUE
                // " qualifies.
                foreach (var field in node.Element("fields").Elements("field").Where(f => f.Attribute("metadata") != null && f.Attribute("metadata").Value.Trim().ToLower() == "true"))
                {
                    var fieldName = field.Attribute("name").Value.Trim();
                    var display = true;
                    if (field.Attribute("display") != null)
                    {
                        // bool.TryParse trims and ignores case, but on failure it sets display to
                        // false. So display="yes" hides the field, while an absent display
                        // attribute keeps it true.
                        bool.TryParse(field.Attribute("display").Value.Trim(), out display);
                    }

                    var metaField = new Metadata(fieldName, display);
                    metaFields.Add(metaField);
                }
            }
            return metaFields;
        }

        public static List<Refiner> ConvertRefinersNode(XElement node)
        {
            var refiners = new List<Refiner>();
            if (node.Element("refiners") != null)
            {
                foreach (var refiner in node.Element("refiners").Elements("add"))
                {
                    // The name, field and type attributes are all required. Unknown or empty types
                    // fall back to Text.
                    var name = refiner.Attribute("name").Value.Trim();
                    var fieldName = refiner.Attribute("field").Value.Trim();
                    var refinerType = refiner.Attribute("type").Value.Trim();
                    var refinerTypeSuffix = RefinerType.Text;
                    // Matching ignores case: "Date" and "DATETIME" both give DateTime, and
                    // "Boolean" gives Bool.
                    switch (refinerType.ToLower())
                    {
                        case "date":
                        case "datetime":
                            refinerTypeSuffix = RefinerType.DateTime;
                            break;
                        case "bool":
                        case "boolean":
                            refinerTypeSuffix = RefinerType.Bool;
                            break;
                    }

                    var newRefiner = new Refiner(name, fieldName, refinerTypeSuffix);
                    refiners.Add(newRefiner);
                }
            }
            return refiners;
        }

        public static List<string> ConvertContentAppType(string setting)
        {
            List<string> appTypes = new List<string>();
            // Parts are not trimmed and empty parts are kept. "news, events" gives "news" and "
            // events", "a,,b" yields an empty middle entry, and "" yields one empty entry. A null
            // setting throws.
            var appTypeSplit = setting.Split(',');
            foreach (var type in appTypeSplit)
            {
                appTypes.Add(type);
            }

            return appTypes;
        }

        public static List<Preview> ConvertPreviewsNode(XElement node)
        {
            // Allowed scheme prefixes, matched case-insensitively at the start of the value.
            var validProtocol = new string[] { "http://", "https://", "ftp://" };
            var previews = new List<Preview>();
            if (node.Element("preview") != null)
            {
                foreach (var newPreview in node.Element("preview").Elements("add"))
                {
                    var name = newPreview.Attribute("name").Value.Trim();
                    var value = newPreview.Attribute("value").Value.Trim();
                    bool validLink = false;
                    foreach (var uri in validProtocol)
                    {
                        if (value.StartsWith(uri, StringComparison.InvariantCultureIgnoreCase))
                        {
                            validLink = true;
                            break;
                        }
                    }

                    if (!validLink) value = "http://" + value;

                    var preview = new Preview(name, value);
                    previews.Add(preview);
                }
            }
            return previews;
        }

        public static List<Curated> ConvertCuratedNode(XElement node)
        {
            var curate = new List<Curated>();
            // The contenttype element is read once, and its trimmed text is given to every site.
            // Without that element, ContentType is empty.
            if (node.Element("curated") != null)
            {
                //Read Content Type
                var contentTypeChild = node.Element("curated").Element("contenttype");

                foreach (var child in node.Element("curated").Elements("site"))
                {
                    Curated c = new Curated();

                    // The siteId and siteTitle attributes must exist on each site, since a missing
                    // one throws when .Value is read.
                    var siteId = child.Attribute("siteId").Value.Trim() != null ? child.Attribute("siteId").Value.Trim() : string.Empty;
                    var siteTitle = child.Attribute("siteTitle").Value.Trim() != null ? child.Attribute("siteTitle").Value.Trim() : string.Empty;
                    var contentType = string.Empty;
                    //Get Content Type for each node
                    if (contentTypeChild != null)
                    {
                        contentType = contentTypeChild.Value.Trim() != null ? contentTypeChild.Value.Trim() : string.Empty;
                    }

                    c.SiteId = siteId;
                    c.SiteTitle = siteTitle;
                    c.ContentType = contentType;

                    // Each site gets its own new list of CuratedList entries, which is empty when
                    // it has no list elements. A list without listTitle gets an empty title.
                    var curatedLists = child.Elements("list");
                    var curatedListAll = new List<CuratedList>();
                    foreach (var currentList in curatedLists)
                    {
                        CuratedList cL = new CuratedList();

                        var list = currentList.Attribute("listTitle") != null ? currentList.Attribute("listTitle").Value.Trim() : string.Empty;

                        cL.ListTitle = list;
                        curatedListAll.Add(cL);
                    }
                    c.CuratedList = curatedListAll;

                    curate.Add(c);
                }
            }
            return curate;
        }

        /// <summary>
        /// Order the list of apps according to the user sorted list - if the app is in the user sorted list - leave it there
        /// otherwise add to the end of the list
        ///
        /// Apps not in the user sorted list are ordered by name
        /// </summary>
        /// <param name="appList"></param>
        /// <param name="userSortedList"></param>
        /// <returns></returns>
        public static List<App> OrderApps(List<App> appList, List<string> userSortedList)
        {
            var retval = new List<App>();
            var sortedApps = new List<App>();
            var unsortedApps = new List<App>();
            foreach (var app in appList)
            {
                // Ids are matched with case-sensitive string equality. Apps whose Id is not in
                // userSortedList go to the unsorted group, and ids in userSortedList with no
                // matching app are ignored.
                if (userSortedList.Contains(app.Id))
                {
                    sortedApps.Add(app);
                }
                else
                {
                    unsortedApps.Add(app);
                }
            }

            // Apps are ranked by where their Id first appears in userSortedList, so with
            // ["b","a"], app b comes before app a. Because only listed apps reach this sort, each
            // index is found.
            if (sortedApps.Count > 0)
            {
                // sort them using their order in the userSortedList
                sortedApps.Sort((x, y) =>
                {
                    var xOrder = userSortedList.IndexOf(x.Id);
                    var yOrder = userSortedList.IndexOf(y.Id);

                    if (xOrder == -1 && yOrder == -1)
                        return 0;
                    else if(xOrder == -1)
                        return 1;
                    else if(yOrder == -1)
                        return -1;
                    else
                        return xOrder.CompareTo(yOrder);
                });
                retval.AddRange(sortedApps);
            }
            if (unsortedApps.Count > 0)
            {
                // Remaining apps follow the listed ones and are sorted by Name ordinally, so
                // uppercase sorts before lowercase: "Zeta" comes before "alpha". A new list is
                // returned, and appList is not reordered.
                unsortedApps.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.Ordinal));
                retval.AddRange(unsortedApps);
            }

            return retval;
        }

        /// <summary>
        /// Builds the JSON result for a list of apps
        /// </summary>
        /// <param name="list"></param>
        /// <param name="error"></param>
        /// <param name="term"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static JObject GetAppJson(List<App> list, string error, string term, string type = "")
        {
            // The result has the shape
            // {"d":{"results":[...],"ErrorMessage","SearchTerm","SearchType"}}. Each result holds
            // __metadata (id, appid from InstanceId, uri from CreateAdminAppUrl, type,
            // redirectUrl) plus Title and Image, and an empty list gives an empty results array.
            return new JObject(
                new JProperty("d",
                    new JObject(
                        new JProperty("results",
                            new JArray(
                                list.Select(app =>
                                    new JObject(
                                        new JProperty("__metadata",
                                            new JObject(
                                               new JProperty("id", app.Id),
                                               new JProperty("appid", app.InstanceId),
                                                 new JProperty("uri", CreateAdminAppUrl(app)),
                                                 new JProperty("type", app.Type),
                                                 new JProperty("redirectUrl", app.RedirectUrl))),
                                         new JProperty("Title", app.Name),
                                         new JProperty("Image", app.Image)
                                    )
                                )
                            )
                        ),
                        new JProperty("ErrorMessage", error),
                        new JProperty("SearchTerm", term),
                        new JProperty("SearchType", type)
                    )
                )
            );
        }

        /// <summary>
        /// Builds the admin URL of an app, using its redirect URL when one is set
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public static string CreateAdminAppUrl(App app)
        {
            // A redirect URL takes priority over the built path.
            if (!string.IsNullOrEmpty(app.RedirectUrl))
            {
                // A trailing slash is added only when the URL has no "?" and does not already end
                // in "/". "/apps/news" becomes "/apps/news/", while "/apps/news?x=1" is returned
                // as is.
                if (!app.RedirectUrl.EndsWith("/") && !app.RedirectUrl.Contains("?"))
                {
                    return app.RedirectUrl + "/";
                }
                else
                    return app.RedirectUrl;
            }

            // Admin apps, matched case-insensitively, use their Id, and others use InstanceId:
            // Type "news" with InstanceId "42" gives "/news/42/". A null Type throws.
            var url = "/" + app.Type + "/" + ((app.Type.ToLower() == "admin") ? app.Id : app.InstanceId) + "/";

            // An Id of "formsreporting", in any case, replaces the built path with "/{Id}/",
            // keeping the Id's own casing: "FormsReporting" gives "/FormsReporting/".
            switch (app.Id.ToLower())
            {

                case "formsreporting":
                    url = "/" + app.Id + "/";
                    break;
            }

            return url;
        }
    }
}
