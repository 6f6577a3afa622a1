/*
 * Wraps a widget export result in a single Widgets property.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class ExportResponse
    {
        public WidgetExportResponse Widgets { get; set; }
    }
}
