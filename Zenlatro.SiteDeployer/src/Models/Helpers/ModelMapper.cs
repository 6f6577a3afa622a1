/*
 * Converts deployment input models into SharePoint-side page and layout models. MapUIModelToPage
 * copies a JsonPage into a Page. For the page, or for each of its versions, it expands the
 * PageDefinition into layout templates whose widgets carry their container, zone and translated
 * layout ids, and it builds a flat widget list. MapCacheModelToPage then serializes such a Page
 * into two JSON strings, one for the page record and one for its widgets.
 * MapLayoutModelToSharepoint translates a layout's container ids through the same dictionary and
 * serializes the containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Zenlatro.SiteDeployer.Models;
using Data=Zenlatro.SiteDeployer.Data;
using Zenlatro.SiteDeployer.Services;
using Microsoft.SharePoint.Client;
using Zenlatro.SiteDeployer.Common;

namespace Zenlatro.SiteDeployer.Models.Helpers
{
    public static class ModelMapper
    {
        /// <summary>
        /// Maps layout constants to grid codes. The word gives the zone count and each sm number
        /// gives one zone's width, and in every entry those numbers sum to 12: "two-z-sm3-sm9" is
        /// two zones of 3 and 9.
        /// </summary>
        private static readonly Dictionary<string, string> _layoutDictionary = new Dictionary<string, string>()
        {
            {Data.Constants.VirtualPage.Layout.OneColumn, "one-z-sm12"},
            {Data.Constants.VirtualPage.Layout.TwoColumn, "two-z-sm6-sm6"},
            {Data.Constants.VirtualPage.Layout.TwoColumnLargeRight, "two-z-sm3-sm9"},
            {Data.Constants.VirtualPage.Layout.TwoColumnLargeLeft, "two-z-sm9-sm3"},
            {Data.Constants.VirtualPage.Layout.TwoColumnMediumRight, "two-z-sm4-sm8"},
            {Data.Constants.VirtualPage.Layout.TwoColumnMediumLeft, "two-z-sm8-sm4"},
            {Data.Constants.VirtualPage.Layout.ThreeColumn, "three-z-sm4-sm4-sm4"},
            {Data.Constants.VirtualPage.Layout.ThreeColumnMediumMiddle, "three-z-sm3-sm6-sm3"},
            {Data.Constants.VirtualPage.Layout.ThreeColumnLargeMiddle, "three-z-sm2-sm8-sm2"},
            {Data.Constants.VirtualPage.Layout.ThreeColumnMediumRight, "three-z-sm3-sm3-sm6"},
            {Data.Constants.VirtualPage.Layout.ThreeColumnMediumLeft, "three-z-sm6-sm3-sm3"},
            {Data.Constants.VirtualPage.Layout.ThreeColumnLargeRight, "three-z-sm2-sm2-sm8"},
            {Data.Constants.VirtualPage.Layout.ThreeColumnLargeLeft, "three-z-sm8-sm2-sm2"},
            {Data.Constants.VirtualPage.Layout.FourColumn, "four-z-sm3-sm3-sm3-sm3"},
            {Data.Constants.VirtualPage.Layout.FourColumnLargeRight, "four-z-sm2-sm2-sm2-sm6"},
            {Data.Constants.VirtualPage.Layout.FourColumnLargeLeft, "four-z-sm6-sm2-sm2-sm2"},
            {Data.Constants.VirtualPage.Layout.SixColumn, "six-z-sm2-sm2-sm2-sm2-sm2-sm2"}
        };
        /// <summary>
        /// Personas must not be null. PageVersions is the caller's own list, so the defaults and
        /// derived values set below are also written onto the JsonPage's PageVersion objects.
        /// </summary>
        public static Page MapUIModelToPage(JsonPage source)
        {
            var page = new Page
            {
                PageName = source.Name,
                PageId = source.Id,
                PageType = source.Type,
                ReferenceList = source.List,
                AdditionalSelectColumns = source.AdditionalSelectColumns,
                PageUrl = source.Url,
                Personas = string.Join(";", source.Personas.ToArray()),
                IsLegacyMode = source.IsLegacyMode,
                PageVersions = source.PageVersions
            };
            if (source.PageVersions != null && source.PageVersions.Count > 0)
            {
                for (int i = 0; i < page.PageVersions.Count; i++)
                {
                    var version = page.PageVersions[i];
                    version.PageId = page.PageId;
                    // Blank fields get defaults. For the third version (i = 2) of page "home" with
                    // no name, the name and the description both become "Version(3) for Page
                    // home", and a blank id gets a new GUID string.
                    version.PageVersionId = !string.IsNullOrWhiteSpace(version.PageVersionId) ? version.PageVersionId : Guid.NewGuid().ToString();
                    version.PageVersionName = !string.IsNullOrWhiteSpace(version.PageVersionName) ? version.PageVersionName : $"Version({(i + 1)}) for Page {page.PageId}";
                    version.PageVersionDescription = !string.IsNullOrWhiteSpace(version.PageVersionDescription) ? version.PageVersionDescription : $"Version({(i + 1)}) for Page {page.PageId}";
                    version.PageVersionPriorityGroup = !string.IsNullOrWhiteSpace(version.PageVersionPriorityGroup) ? version.PageVersionPriorityGroup : "All";
                    // Each version gets its own properties and flat widget list from its own
                    // PageDefinition; on this path the page-level PageProperties and Widgets stay
                    // unset.
                    version.PageProperties = SetPageProperties(version.PageDefinition);
                    version.Widgets = GetWidgets(version.PageProperties);
                }
            }
            else
            {
                // Without versions, the page's own PageDefinition is used and must not be null.
                page.PageProperties = SetPageProperties(source.PageDefinition);               
                page.Widgets = GetWidgets(page.PageProperties);
                // Must run after GetWidgets. Clearing empties the zone lists in place, but Widgets
                // is a separate list holding the same widget objects. The widgets therefore
                // survive there, while the layout carries only empty zones.
                page.PageProperties = RemoveWidgetFromZone(page.PageProperties);
            }
            return page;
        }

        /// <summary>
        /// Returns two JSON strings. The first is a one-element CachePage array built from the
        /// page-level fields, with fixed permissions, page-type data and empty dates; the second is
        /// a CachePageWidgets object listing each widget. It reads the page-level PageProperties
        /// and Widgets, which MapUIModelToPage fills only when the page has no versions.
        /// </summary>
        public static Tuple<string, string> MapCacheModelToPage(Page source)
        {
            var cachePage = new CachePage();
            cachePage.Id = 1;
            cachePage.PageId = source.PageId;
            cachePage.PageTitle = source.PageName;
            cachePage.PageUrl = source.PageUrl;
            cachePage.PageProperties = JsonConvert.SerializeObject(source.PageProperties);
            cachePage.PageType = source.PageType;
            cachePage.PageTypeListName = source.ReferenceList;
            cachePage.PageTypeColumns = null;
            cachePage.PageTypeDefinition = "PageObject";
            cachePage.IsPagePermissionUnique = false;
            cachePage.PagePermissions = JsonConvert.SerializeObject(
                new PagePermissions()
                {
                    HasUniquePermissions = false,
                    EditPermissionGroups = new List<string> { },
                    ReadPermissionGroups = new List<string> { },
                    AdminPermissionGroups = new List<string> { }
                });
            cachePage.PageTypeData = JsonConvert.SerializeObject(
                
                new PageTypeData()
                {
                    Persona = "All",
                    PageCategory = "",
                    ArchiveDate ="",
                    PublishDate= ""
                }
                );
            cachePage.ArchiveDate = "";
            cachePage.PublishDate = "";            
            // A new UserService is created on every call to look up the modifying user's id.
            cachePage.ModifiedByUser = new UserService().GetCurrentUser().Id;
            cachePage.ModifiedDate = DateTime.Now.ToString("ddd, dd MMM yyy HH':'mm':'ss 'GMT'");

            

            string sqlCommand = JsonConvert.SerializeObject(new List<CachePage>() { cachePage }); ;

            // CachePageWidgets start
            var pageWidgets = new CachePageWidgets();
            pageWidgets.pageId = source.PageId;
            pageWidgets.pageWidgets = new List<CachePageWidget>();

            foreach (var widget in source.Widgets)
            {
                pageWidgets.pageWidgets.Add(new CachePageWidget()
                {
                    PageId = source.PageId,
                    LayoutId = widget.LayoutId,
                    ContainerId = widget.ContainerId,
                    ZoneId = widget.ZoneId,
                    WidgetInstanceId = widget.WidgetInstanceId,
                    VirtualWidgetInstanceId = widget.VirtualWidgetInstanceId,
                    DisplayOrder = int.Parse(widget.DisplayOrder),
                    Grid = widget.Grid,
                    WidgetProperties = widget.WidgetProperties,
                    WidgetOptions = widget.WidgetOptions
                });
            }

            string pageWidgetCommand = JsonConvert.SerializeObject(pageWidgets);

            return new Tuple<string, string>(sqlCommand, pageWidgetCommand);

        }

        /// <summary>
        /// Builds a flat JSON object text from name/value pairs by concatenation, then serializes
        /// that text again, so the result is a JSON string literal. Properties a=1 and b=2 give the
        /// text {"a":"1","b":"2"}, wrapped in quotes with its inner quotes escaped. An empty
        /// sequence gives an empty string, not a quoted one.
        /// </summary>
        private static string SerializeProperties(IEnumerable<WidgetProperties> props)
        {
            if (props.Count() == 0) return string.Empty;
            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append(string.Join(",", props.Select(x => "\"" + x.name + "\":\"" + x.value + "\"").ToArray()));
            sb.Append("}");
            return JsonConvert.SerializeObject(sb.ToString());
        }

        /// <summary>
        /// Projects containers, zones and widgets one to one into layout templates, zones and
        /// PageWidgets. Each widget gets copies of its container and zone ids, so it can still be
        /// placed after GetWidgets flattens the list. Widget titles pass through
        /// ListService.ReplaceTokens with an empty second argument, and the framework is fixed to
        /// react.
        /// </summary>
        private static PageProperties SetPageProperties(PageDefinition pageDefinition)
        {
            var listService = new ListService();
            var pageProperties = new PageProperties
            {
                layoutTemplate = pageDefinition.Containers.Select(x =>
                    new LayoutTemplate()
                    {
                        id = x.id,
                        layoutid = (_layoutDictionary.Keys.Contains(x.layoutid)) ? _layoutDictionary[x.layoutid] : x.layoutid,
                        zones = x.zones.Select(
                            p =>
                                new Zenlatro.SiteDeployer.Zone()
                                {
                                    id = p.id,
                                    widgets = p.widgets.Select(q =>
                                        new PageWidget
                                        {
                                            ContainerId = x.id,
                                            DisplayOrder = q.DisplayOrder,
                                            Grid = q.Grid,
                                            LayoutId = (_layoutDictionary.Keys.Contains(x.layoutid)) ? _layoutDictionary[x.layoutid] : x.layoutid,
                                            Title = listService.ReplaceTokens(q.Title, ""),
                                            VirtualWidgetInstanceId = string.Empty,
                                            WidgetDescription = q.Description,
                                            WidgetIcon = q.Icon,
                                            WidgetInstanceId = q.WidgetInstanceId,
                                            WidgetName = q.Name,
                                            WidgetOptions = q.Options,
                                            WidgetProperties = SerializeProperties(q.Properties),
                                            ZoneId = p.id
                                        }).ToList()
                                }).ToList()
                    }).ToList(),
                widgetframework = "react"
            };
            return pageProperties;

        }

        /// <summary>
        /// Flattens widgets across every template and zone, in container order, then zone order,
        /// then the order within each zone. The list is new but holds the same widget objects.
        /// </summary>
        private static List<PageWidget> GetWidgets(PageProperties pageProperties) => pageProperties.layoutTemplate.Select(x => x.zones).SelectMany(x => x).Select(x => x.widgets).SelectMany(x => x).ToList();

        private static PageProperties RemoveWidgetFromZone(PageProperties pageProperties)
        {
            foreach (var zone in pageProperties.layoutTemplate.SelectMany(x => x.zones))
            {
                zone.widgets.Clear();
            }
            return pageProperties;
        }

        /// <summary>
        /// Unlike SetPageProperties, this uses the dictionary indexer, so a container layout id
        /// that is not a key throws KeyNotFoundException. The translation is written onto the
        /// caller's containers, so a second call on the same Layout looks up codes that are already
        /// translated.
        /// </summary>
        public static VirtualPageLayoutModel MapLayoutModelToSharepoint(Layout rawData)
        {
            foreach (var container in rawData.Containers)
            {
                container.layoutid = _layoutDictionary[container.layoutid];
            }
            VirtualPageLayoutModel layout = new VirtualPageLayoutModel()
            {
                PageLayoutId = rawData.PageLayoutId,
                PageLayoutTitle = rawData.Name,
                SPPageLayoutId = rawData.SharepointLayoutId.ToString(),
                Title = rawData.Name,
                PageLayout = JsonConvert.SerializeObject(rawData.Containers, Formatting.None, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                })
            };
            // This is a plain text replace over the whole JSON, so every occurrence is renamed,
            // whether it is a property name or inside a value.
            layout.PageLayout = layout.PageLayout.Replace("widgetrestrictions", "widgettypes"); ;
            return layout;
        }

    }

}
