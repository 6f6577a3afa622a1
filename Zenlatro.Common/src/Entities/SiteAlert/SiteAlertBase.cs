/*
 * Holds the scheduling and display core shared by site alerts: status with its timestamp, the
 * delivery, display-end and expiration dates, author, keywords and target sites. Id, Status and
 * StatusDate can be set only here or in subclasses, but JsonProperty keeps them serialized.
 * Validate both checks and repairs: once the checks pass, it fills in Id, moves ExpirationDate
 * later where needed and replaces a null AlertSites with an empty set.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.SiteAlert;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.SiteAlert
{
    public class SiteAlertBase : IValidatable
    {
        [JsonProperty]
        public SiteAlertStatus Status { get; protected set; } = SiteAlertStatus.Draft;

        public DateTime CreatedDate { get; set; } = DateTime.UtcNow;

        public const uint PendingStatus = 15;
        public const uint CompletedStatus = 25;

        public bool ShowLoginAlert { get; set; } = true;

        public bool ShowBannerAlert { get; set; } = true;

        public SiteAlertBase()
        {
            CreatedDate = DateTime.UtcNow;
            Status = SiteAlertStatus.Draft;
            StatusDate = DateTime.UtcNow;
        }

        /// <summary>
        /// The AlertSites and Keywords sets are shared with the source rather than cloned, so later
        /// changes to either set show through both objects.
        /// </summary>
        public SiteAlertBase(SiteAlertBase src)
        {
            Id = src.Id;
            Status = src.Status;
            StatusDate = src.StatusDate;
            CreatedDate = src.CreatedDate;
            DeliveryDate = src.DeliveryDate;
            MessageEndDate = src.MessageEndDate;
            ExpirationDate = src.ExpirationDate;
            Author = src.Author;
            Keywords = src.Keywords;
            ShowLoginAlert = src.ShowLoginAlert;
            ShowBannerAlert = src.ShowBannerAlert;
            AlertSites = src.AlertSites;
        }

        [JsonProperty]
        public string Id { get; protected set; }

        [JsonProperty]
        public DateTime StatusDate { get; protected set; }

        /// <summary>
        /// Translation of Subject
        /// </summary>
        public string TranslatedTitle { get; set; }

        /// <summary>
        /// Display Alert on this datetime (till MessageEndDate)
        /// </summary>
        public DateTime? DeliveryDate { get; set; }

        /// <summary>
        /// Alert end date: remove from display
        /// </summary>
        public DateTime? MessageEndDate { get; set; }

        /// <summary>
        /// Alert expiration date: Keep the alert for archival in broadcast center
        /// </summary>
        public DateTime ExpirationDate { get; set; }

        public UserBase Author { get; set; }

        /// <summary>
        /// Collection of Site Ids on which to show this alert
        /// if null or empty then show on all sites
        /// </summary>
        public ISet<IdName> AlertSites { get; set; }

        public ISet<string> Keywords { get; set; }

        public ValidationResponse Validate(string prefix="")
        {
            var r = new ValidationResponse();
            r.CheckRequiredAndValid(prefix + "Author", Author);

            // Passes when at least one display flag is true; turning both off is an error.
            r.CheckIsTrue(ShowLoginAlert || ShowBannerAlert, nameof(ShowLoginAlert), "alert must be displayed as login alert and/or banner alert");

            // MessageEndDate is checked only when a delivery date exists, and the order of the two
            // dates only when both exist. Equal dates fail, because the end must be strictly
            // later.
            if (r.CheckRequired(prefix + nameof(DeliveryDate), DeliveryDate))
            {
                if (r.CheckRequired(prefix + nameof(MessageEndDate), MessageEndDate))
                {
                    r.CheckIsTrue(MessageEndDate.Value > DeliveryDate.Value, prefix + nameof(MessageEndDate), "must be after scheduled Delivery Date");
                }

            }

            // The repairs below run only when no check failed, which guarantees that
            // MessageEndDate is set; its .Value would throw on null.
            if (!r.IsError())
            {
                if (Validator.IsNullOrEmpty(Id))
                {
                    Id = Guid.NewGuid().ToString();
                }

                // must be at least any day after MessageEndDate
                DateTime expDate = MessageEndDate.Value.AddDays(1);

                // Must be at least 1 day from MessageEndDate
                if(ExpirationDate < expDate)
                {
                    // Example: with the display ending 8 days from now and expiration 3 days
                    // ahead, expiration becomes 9 days ahead.
                    ExpirationDate = expDate;
                }

                // Must be 1 day in the future from now
                if(ExpirationDate <= DateTime.UtcNow)
                {
                    // Even after the first raise, an end date in the past can leave expiration
                    // behind now. Example: an end 5 days ago gives 4 days ago, which is then moved
                    // to 1 day from now.
                    ExpirationDate = DateTime.UtcNow.AddDays(1);
                }

                // Status must be set
                if (Status <= 0)
                {
                    Status = SiteAlertStatus.Draft;
                    StatusDate = DateTime.UtcNow;
                }
                

                // Makes sure callers after validation always see a set, where empty means every
                // site.
                if (AlertSites == null)
                {
                    AlertSites = new HashSet<IdName>();
                }
            }

            return r;
        }

        public override string ToString()
        {
            return "Site Alert ID: " + Id;
        }

        /// <summary>
        /// Active means now lies in the range from DeliveryDate (included) to MessageEndDate
        /// (excluded). Both dates must be set, since .Value throws InvalidOperationException on
        /// null.
        /// </summary>
        public bool IsActive()
        {
            var now = DateTime.UtcNow;
            return DeliveryDate.Value <= now && MessageEndDate.Value > now;
        }
    }
}
