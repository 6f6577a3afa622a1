/*
 * Holds one site's broadcast settings: email templates for newsletters and corporate messages,
 * named user filters, term store ids, group entries, sender names and a BCC threshold. The string
 * constants name each setting. BroadcastCenterSettingsFilter matches these names to choose which
 * settings to load. Validate reports no errors; it only tidies the collections.
 */
using Zenlatro.Common.Entities.CorporateMessaging;
using Zenlatro.Common.Entities.EmailNewsletter;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    /// <summary>
    /// A numeric value with a display label, serialized in JSON as value and label.
    /// </summary>
    public class SpGroupSetting
    {
        public SpGroupSetting()
        {
        }

        [JsonProperty("value")]
        public int Value { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        /// <summary>
        /// This uses is, so instances of derived types can match as well.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is SpGroupSetting))
            {
                return false;
            }

            return Equals((SpGroupSetting)obj);
        }

        /// <summary>
        /// Only Value counts, matching GetHashCode, so a HashSet keeps one entry per Value whatever
        /// the labels are. For example, 3 with label A and 3 with label B are one entry.
        /// </summary>
        public bool Equals(SpGroupSetting sgs)
        {
            return sgs != null && Value == sgs.Value;
        }

        public override int GetHashCode()
        {
            return Value;
        }
    }

    public class BroadcastCenterSettings : IValidatable
    {
        public const string SendersPreferenceName = "Senders";
        public const string SpGroupsPreferenceName = "SpGroups";
        public const string TermStoreIdPreferenceName = "TermStoreId";
        public const string ParentTermIdPreferenceName = "ParentTermId";
        public const string TermSetIdPreferenceName = "TermSetId";
        public const string DisableTermCreationPreferenceName = "DisableTermCreation";

        public const string NewsletterEmailTemplatesName = "NewsletterEmailTemplates";
        public const string CorporateMessageEmailTemplatesName = "CorporateMessageEmailTemplates";

        public const string UserFiltersName = "UserFilters";
        public const string BccThresholdName = "BccThreshold";

        public BroadcastCenterSettings()
        {
        }

        public List<NewsletterEmailTemplate> NewsletterEmailTemplates { get; set; }

        public List<CorporateMessageEmailTemplate> CorporateMessageEmailTemplates { get; set; }

        public List<NamedUserFilter> UserFilters { get; set; }

        public string TermStoreId { get; set; }

        public string TermSetId { get; set; }

        public string ParentTermId { get; set; }

        public bool? DisableTermCreation { get; set; }

        public HashSet<SpGroupSetting> SpGroups { get; set; }

        public HashSet<string> Senders { get; set; }

        public uint? BccThreshold { get; set; }


        /// <summary>
        /// Strips null entries from each collection and also empty strings from Senders. On the
        /// lists, Remove takes out the first null it finds; a set holds at most one null, so one
        /// call clears it. Collections that are null or empty are left as they are.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();

            if (!Validator.IsNullOrEmpty(NewsletterEmailTemplates))
            {
                NewsletterEmailTemplates.Remove(null);
            }

            if (!Validator.IsNullOrEmpty(CorporateMessageEmailTemplates))
            {
                CorporateMessageEmailTemplates.Remove(null);
            }

            if (!Validator.IsNullOrEmpty(UserFilters))
            {
                UserFilters.Remove(null);
            }

            if (!Validator.IsNullOrEmpty(SpGroups))
            {
                SpGroups.Remove(null);
            }

            if (!Validator.IsNullOrEmpty(Senders))
            {
                Senders.Remove(null);
                Senders.Remove("");
            }

            return response;
        }
    }
}
