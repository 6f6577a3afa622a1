/*
 * Describes virtual pages in two shapes. Page's PageProperties nests layout templates, then zones,
 * then PageWidget entries, and Page also keeps a flat Widgets list. The flatter CachePage and
 * CachePageWidget forms are grouped per page by CachePageWidgets. The classes hold no logic, so
 * any mapping between the shapes happens in their callers. Default JSON serialization uses member
 * names as keys, so renaming one of the lower-case properties changes the JSON it reads or writes.
 */
using System.Collections.Generic;

namespace Zenlatro.SiteDeployer
{
    /// <summary>
    /// A virtual page as deployed to GenericPages_AK, PageVersions_AK and PageWidgets_AK.
    /// </summary>
    public class Page
    {
        public string PageId { get; set; }
        public string PageName { get; set; }
        public string PageType { get; set; }
        public string PageUrl { get; set; }
        public string ReferenceList { get; set; }
        public string AdditionalSelectColumns { get; set; }
        /// <summary>
        /// Persona names joined with ';'.
        /// </summary>
        public string Personas { get; set; }
        public bool IsLegacyMode { get; set; }
        public PageProperties PageProperties { get; set; }
        public List<PageWidget> Widgets { get; set; }
        /// <summary>
        /// Models.PageVersion resolves against this namespace to
        /// Zenlatro.SiteDeployer.Models.PageVersion, since Page lives in Zenlatro.SiteDeployer.
        /// </summary>
        public List<Models.PageVersion> PageVersions { get; set; }
    }

    /// <summary>
    /// Layout of a page, stored as JSON in the PageProperties column.
    /// </summary>
    public class PageProperties
    {
        public List<LayoutTemplate> layoutTemplate { get; set; }
        public string widgetframework { get; set; }
    }

    public class LayoutTemplate
    {
        public string id { get; set; }
        /// <summary>
        /// Expected to hold one of the Constants.VirtualPage.Layout strings; as a plain string,
        /// nothing here rejects another value.
        /// </summary>
        public string layoutid { get; set; }
        public List<Zone> zones { get; set; }
    }

    public class Zone
    {
        public string id { get; set; }
        public List<PageWidget> widgets { get; set; }
    }

    public class PageWidget
    {
        public string Title { get; set; }
        public string WidgetName { get; set; }
        public string WidgetDescription { get; set; }
        public string WidgetIcon { get; set; }
        public string WidgetInstanceId { get; set; }
        public string VirtualWidgetInstanceId { get; set; }
        public string WidgetProperties { get; set; }
        public string WidgetOptions { get; set; }
        public string LayoutId { get; set; }
        public string ContainerId { get; set; }
        public string ZoneId { get; set; }
        /// <summary>
        /// A string here but an int in CachePageWidget, so copying a widget into the cache form
        /// needs a numeric conversion.
        /// </summary>
        public string DisplayOrder { get; set; }
        public string Grid { get; set; }
    }

    /// <summary>
    /// A page as the management API's page cache takes it.
    /// </summary>
    public class CachePage
    {
        public int Id { get; set; }
        public string PageId { get; set; }
        public string PageTitle { get; set; }
        public string PageUrl { get; set; }
        /// <summary>
        /// Text, not the PageProperties object that Page holds, so the layout must be serialized
        /// before it is set here.
        /// </summary>
        public string PageProperties { get; set; }
        public string PageType { get; set; }
        public string PageTypeListName { get; set; }
        public string PageTypeColumns { get; set; }
        public string PageTypeDefinition { get; set; }
        /// <summary>
        /// PagePermissions is text here, while the PagePermissions class below carries its own
        /// HasUniquePermissions flag beside this one.
        /// </summary>
        public bool IsPagePermissionUnique { get; set; }
        public string PagePermissions { get; set; }
        public string PageTypeData { get; set; }
        /// <summary>
        /// Dates are plain strings here and in PageTypeData; nothing in these types parses them or
        /// checks their format.
        /// </summary>
        public string ArchiveDate { get; set; }
        public string PublishDate { get; set; }
        public int ModifiedByUser { get; set; }
        public string ModifiedDate { get; set; }
    }

    public class PagePermissions
    {
        public bool HasUniquePermissions { get; set; }
        public List<string> EditPermissionGroups { get; set; }
        public List<string> ReadPermissionGroups { get; set; }
        public List<string> AdminPermissionGroups { get; set; }
    }

    public class PageTypeData
    {
        public string Persona { get; set; }
        public string PageCategory { get; set; }
        public string ArchiveDate { get; set; }
        public string PublishDate { get; set; }
    }

    public class CachePageWidgets
    {
        /// <summary>
        /// Lower-case, unlike PageId on each CachePageWidget, so the group's serialized key differs
        /// in case from the key inside its items.
        /// </summary>
        public string pageId { get; set; }
        public List<CachePageWidget> pageWidgets { get; set; }
    }

    public class CachePageWidget
    {
        public string PageId { get; set; }
        public string LayoutId { get; set; }
        public string ContainerId { get; set; }
        public string ZoneId { get; set; }
        public string WidgetInstanceId { get; set; }
        public string VirtualWidgetInstanceId { get; set; }
        public int DisplayOrder { get; set; }
        public string Grid { get; set; }
        public string WidgetProperties { get; set; }
        public string WidgetOptions { get; set; }
    }
}
