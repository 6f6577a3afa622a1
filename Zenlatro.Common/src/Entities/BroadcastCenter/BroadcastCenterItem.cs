/*
 * Builds one display row for the broadcast list and turns stored codes into readable labels.
 * EntityType is compared with the corporate message entity constant to pick a type label. The
 * numeric Status is mapped to a workflow label. The email and notification settings are joined
 * into one comma-separated summary.
 */
using Zenlatro.Common.Entities.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class BroadcastCenterItem
    {
        public string EntityType { get; set; }
        /// <summary>
        /// Any EntityType other than the corporate message constant, null included, is shown as
        /// "Newsletter".
        /// </summary>
        public string EntityTypeLabel => this.EntityType == CorporateMessaging.Cosmos.CosmosCorporateMessage.Entity_Type ? "Message" : "Newsletter";

        public string Id { get; set; }
        public string TranslatedTitle { get; set; }
        public DateTime? DeliveryDate { get; set; }

        public uint Status { get; set; }
        public DateTime StatusDate { get; set; }
        /// <summary>
        /// Only the codes 1, 5, 10, 15, 20 and 25 have their own labels; every other value, 0
        /// included, falls through to "Canceled".
        /// </summary>
        public string StatusLabel => Status == 1 ? "Draft" :
                        Status == 5 ? "Review" :
                        Status == 10 ? "Rework" :
                        Status == 15 ? "Delivery" :
                        Status == 20 ? "Published" :
                        Status == 25 ? "Completed" : "Canceled";
       
        public string FlowProcessId { get; set; }
        public string FlowTaskId { get; set; }

        // ----------------------------------------------------------

        public bool SendEmails { get; set; }
        public bool UseBcc { get; set; }
        public ISet<string> DisplayNotificationsIn { get; set; }
        public string SettingsLabel
        {
            get
            {
                string settingsLabel = SendEmails ? $"UseBcc: {UseBcc}" : "";
                if (!Validator.IsNullOrEmpty(DisplayNotificationsIn))
                {
                    if (SendEmails)
                    {
                        settingsLabel += ", ";
                    }

                    // The seed is "" and a separator is added only once the string is non-empty.
                    // Example: SendEmails true, UseBcc false, set {"LA","X"} gives "UseBcc: False,
                    // Login Alert, Banner Alert"; any code other than "LA" reads as Banner Alert.
                    settingsLabel += DisplayNotificationsIn.Aggregate("", (str, dn) => str + (str == "" ? "" : ", ") + (dn.Equals("LA") ? "Login Alert" : "Banner Alert"));
                }

                return settingsLabel;
            }
        }
    }
}
