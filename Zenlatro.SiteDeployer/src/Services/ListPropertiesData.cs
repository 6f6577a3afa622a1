using System.Collections.Generic;

namespace Zenlatro.SiteDeployer.Services
{
    public class ListPropertiesData
    {
        /// <summary>
        /// ContentTypes starts as an empty list, so items can be added without a null check.
        /// </summary>
        public ListPropertiesData()
        {
            ContentTypes = new List<string>();
        }
        public string Name { get; set; }
        public bool Attachments { get; set; }
        public bool SetAttachments { get; set; }
        public bool NoCrawl { get; set; }
        public bool SetNoCrawl { get; set; }
        public List<string> ContentTypes { get; set; }
        public bool SetContentType { get; set; }
        public bool Moderation { get; set; }
        public bool SetModeration { get; set; }
        public bool MajorVersion { get; set; }
        public bool SetMajorVersion { get; set; }
        /// <summary>
        /// Unlike ContentTypes, this starts null, so callers must assign it or check for null
        /// before enumerating.
        /// </summary>
        public List<SiteColumnData> Fields { get; set; }
    }
}
