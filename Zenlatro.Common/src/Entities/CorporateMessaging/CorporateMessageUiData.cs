/*
 * Describes which delivery channels are configured: email, SMS, mobile push and Teams.
 * CorporateMessageUiData extends these flags with the user's processes, role ids, preferences and
 * admin flag. The copy constructor copies only the four channel flags.
 */
using Zenlatro.Common.Entities.TeamProcess;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.CorporateMessaging
{
    public class AvailableChannels
    {
        public AvailableChannels() { }
        public AvailableChannels(AvailableChannels src)
        {
            IsEmailConfigured = src.IsEmailConfigured;
            IsSmsConfigured = src.IsSmsConfigured;
            IsMobilePushNotificationConfigured = src.IsMobilePushNotificationConfigured;
            IsTeamsConfigured = src.IsTeamsConfigured;
        }

        public bool IsEmailConfigured { get; set; }

        public bool IsSmsConfigured { get; set; }

        public bool IsMobilePushNotificationConfigured { get; set; }

        public bool IsTeamsConfigured { get; set; }
    }
    public class CorporateMessageUiData : AvailableChannels
    {
        public CorporateMessageUiData() : base() { }
        /// <summary>
        /// Only the channel flags come from the argument; Processes, UserRoleIds and Preferences
        /// stay null and IsAdmin false until set.
        /// </summary>
        public CorporateMessageUiData(AvailableChannels channels) : base(channels) { }

        public List<UserProcessBasic> Processes { get; set; }

        public ISet<string> UserRoleIds { get; set; }

        public Dictionary<string,string> Preferences { get; set; }

        public bool IsAdmin { get; set; }
    }
}
