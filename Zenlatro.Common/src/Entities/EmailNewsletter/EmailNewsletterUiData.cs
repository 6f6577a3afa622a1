/*
 * Bundles what the newsletter management pages need in one object: the user's processes, role IDs
 * and preferences, plus admin and email-configuration flags.
 */
using Zenlatro.Common.Entities.TeamProcess;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.EmailNewsletter
{
    /// <summary>
    /// Data required to render mgmt pages
    /// </summary>
    public class EmailNewsletterUiData
    {
        public List<UserProcessBasic> Processes { get; set; }
        public ISet<string> UserRoleIds { get; set; }
        public Dictionary<string, string> Preferences { get; set; }
        public bool IsAdmin { get; set; }
        public bool IsEmailConfigured { get; set; }   
    }
}
