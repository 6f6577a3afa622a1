/*
 * Shapes a widget export. The definition, views, instances, content types, terms and options
 * travel as strings, while view HTML and the script and style files travel as item lists. Flags
 * mark dashboard, app-manager and partial definitions and the approval and versioning settings.
 * WidgetFileItem names one file with its URL, its text and an instance id.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class WidgetExportResponse
    {
        public string WidgetName { get; set; }
        public string WidgetCompatibleVersion { get; set; }
        public string WidgetVersion { get; set; }
        public string WidgetDefinition { get; set; }
        public string WidgetViews { get; set; }
        public string WidgetInstances { get; set; }
        public List<TemplateListItem> WidgetViewHTML { get; set; }
        public List<WidgetFileItem> WidgetJSFiles { get; set; }
        public List<WidgetFileItem> WidgetCSSFiles { get; set; }
        public string ContentTypes { get; set; }
        public string Terms { get; set; }
        public string Options { get; set; }
        public bool IsDashboardWidget { get; set; }
        public bool IsAppManagerWidget { get; set; }
        public bool IsPartialDefinition { get; set; }
        public bool EnableApproval { get; set; }
        public bool EnableVersioning { get; set; }
    }

    public class WidgetFileItem
    {
        public string Name { get; set; }
        public string WidgetFileUrl { get; set; }
        public string FileText { get; set; }
        public string InstanceId { get; set; }
    }
}
