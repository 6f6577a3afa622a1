/*
 * Names a widget and a list of its instances to export; IsPartialDefinition defaults to false.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Connector
{

    public class ExportRequest
    {
        public string WidgetName { get; set; }

        public List<string> WidgetInstances { get; set; }
        public bool IsPartialDefinition { get; set; } = false;
    }
}
