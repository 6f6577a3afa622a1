using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Collaboration
{
    [System.Serializable, DataContract]
    public class NotificationSettings : Entity<NotificationSettings>
    {
        /// <summary>
        /// When the object is built in code, Selections starts empty, so an object with no chosen
        /// values holds an empty list rather than null.
        /// </summary>
        public NotificationSettings() : base()
        {
            Selections = new List<string>();
        }
        /// <summary>
        /// Type of notification setting
        /// </summary>
        [DataMember]
        public NotificationType NotificationType { get; set; }

        /// <summary>
        /// Selected values of notification type,ie. email for email notifications
        /// </summary>
        [DataMember]
        public List<string> Selections { get; set; }

    }
}
