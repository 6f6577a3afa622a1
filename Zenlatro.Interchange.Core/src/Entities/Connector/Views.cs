/*
 * Two plain string holders for widget view records: WidgetViews carries the fuller row with ID,
 * title and class, while WidgetViewsItem keeps view name, template URL, view id and widget name.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class WidgetViews
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public string WidgetName { get; set; }
        public string WidgetClass { get; set; }
        public string ViewName { get; set; }
        public string ViewTemplateUrl { get; set; }
    }
    public class WidgetViewsItem
    {
        public string ViewName { get; set; }
        public string ViewTemplateUrl { get; set; }
        public string ViewId { get; set; }
        public string WidgetName { get; set; }
    }
}
