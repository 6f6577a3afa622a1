/*
 * Property bags for page layouts and widgets, with no behaviour of their own. A Layout holds
 * containers, each container holds zones, and each LayoutZone names its widgets and widget
 * restrictions as plain strings. Zone instead holds full Widget objects, whose properties are
 * name/value string pairs.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Zenlatro.SiteDeployer.Models
{
    public class VirtualPageLayoutModel
    {
        public string Title { get; set; }
        public string PageLayoutId { get; set; }
        public string PageLayoutTitle { get; set; }
        public string PageLayout { get; set; }
        public string SPPageLayoutId { get; set; }
    }

    public class LayoutZone
    {
        public string id { get; set; }
        /// <summary>
        /// These are string references only, unlike Zone.widgets below, which carries whole Widget
        /// objects.
        /// </summary>
        public List<string> widgets { get; set; }
        public List<string> widgetrestrictions { get; set; }
    }

    public class LayoutContainer
    {
        public string id { get; set; }
        public string layoutid { get; set; }

        public List<LayoutZone> zones { get; set; }
    }

    public class Layout
    {
        public string Name { get; set; }
        public string PageLayoutId { get; set; }
        /// <summary>
        /// Typed as int here, while VirtualPageLayoutModel keeps its SharePoint layout identifier
        /// as a string.
        /// </summary>
        public int SharepointLayoutId { get; set; }
        public List<LayoutContainer> Containers { get; set; }
    }

    public class WidgetProperties
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    public class Widget
    {
        public string Title { get; set; }
        public string WidgetInstanceId { get; set; }
        public List<WidgetProperties> Properties{ get; set; }
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Description { get; set; }
        public string Options { get; set; }
        /// <summary>
        /// DisplayOrder and Grid are strings, so sorting on them compares text unless the values
        /// are converted first.
        /// </summary>
        public string DisplayOrder { get; set; }
        public string Grid { get; set; }
    }

    public class Zone
    {
        public string id { get; set; }

        public List<Widget> widgets { get; set; }
    }
}
