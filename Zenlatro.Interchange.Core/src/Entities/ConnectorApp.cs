/*
 * Data holder for a connector app's title, image, link, group, authorization list and instance
 * identifier; it has no behavior.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{
    public class ConnectorApp
    {
        public string Title { get; set; }
        public string Image { get; set; }
        public string Link { get; set; }
        public string AppGroup { get; set; }
        public List<string> Authorization { get; set; }
        public string InstanceId { get; set; }
    }
}
