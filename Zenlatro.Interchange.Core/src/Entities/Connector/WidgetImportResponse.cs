/*
 * Pairs a widget import request with its response. The request carries the target web and site
 * ids, the widget and file details, and the file content as a Stream. The response holds a success
 * flag and a message.
 */
using System.IO;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class WidgetImportRequest
    {
        public string WebId { get; set; }
        public string SiteId { get; set; }
        public string WidgetName { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public int FileSize { get; set; }
        public Stream FileStream { get; set; }
    }


    public class WidgetImportResponse
    {
        public bool Status { get; set; }
        public string StatusMessage { get; set; }
    }
}
