/*
 * Holds one optional set of string values per field (event subscription, activity type, and the
 * object's type, ID, name, media type, URL and language ID) for filtering stream activities.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    public class StreamActivityFilter
    {
        public ISet<string> EventSubscriptionId { get; set; }

        public ISet<string> ActivityType { get; set; }

        public ISet<string> ObjectType { get; set; }

        public ISet<string> ObjectId { get; set; }

        public ISet<string> ObjectName { get; set; }

        public ISet<string> ObjectMediaType { get; set; }

        public ISet<string> ObjectUrl { get; set; }

        public ISet<string> ObjectLanguageId { get; set; }
    }
}
