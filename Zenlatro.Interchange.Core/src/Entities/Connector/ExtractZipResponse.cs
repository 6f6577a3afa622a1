/*
 * Plain result holder carrying status, file path and widget name strings.
 */
namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class ExtractZipResponse
    {
        public string status { get; set; }

        public string filepath { get; set; }

        public string widgetname { get; set; }
    }
}
