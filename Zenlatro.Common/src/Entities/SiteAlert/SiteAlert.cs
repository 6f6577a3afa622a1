/*
 * Extends the alert core with message text, title, sender and recipients, and with rules for where
 * the alert is shown. ShowAlertOnAllSites is not kept on its own: the copy constructor, Update and
 * Validate each recompute it, and it is true when AlertSites is null or empty. A new alert is
 * built from a NewSiteAlert as a draft with default schedule dates, takes edits through Update,
 * and is normalized by Validate.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.SiteAlert;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.SiteAlert
{
    public class SiteAlert : SiteAlertBase, IValidatable
    {
        /// <summary>
        /// Hide Alert when it's message is read by user
        /// </summary>
        public bool HideAlertWhenRead { get; set; } = true;

        /// <summary>
        /// Show Alert on all sites. If false, then show only on specified AlertSites
        /// </summary>
        public bool ShowAlertOnAllSites { get; set; } = false;

        public SiteAlert() : base()
        {
        }

        public SiteAlert(SiteAlert src) : base(src)
        {
            MultilingualText = src.MultilingualText;
            Title = src.Title;
            HideAlertWhenRead = src.HideAlertWhenRead;
            Delivery = src.Delivery;
            // Evaluated after base(src) has copied AlertSites, so the flag follows the source's
            // site list, not the source's own flag value.
            ShowAlertOnAllSites = (AlertSites.IsNullOrEmpty());
            Sender = src.Sender;
        }

        /// <summary>
        /// The parameterless base constructor runs first and sets CreatedDate and Draft status.
        /// This body then sets schedule defaults relative to now: delivery in 1 day, display end in
        /// 8 days, expiration in 90 days.
        /// </summary>
        public SiteAlert(NewSiteAlert alert, UserBase user, List<int> langIds)
        {
            Id = Guid.NewGuid().ToString();
            Author = new UserBase(user);

            var utcNow = DateTime.UtcNow;
            Status = SiteAlertStatus.Draft;
            StatusDate = utcNow;
            ExpirationDate = utcNow.AddDays(90);
            DeliveryDate = utcNow.AddDays(1);
            MessageEndDate = DateTime.UtcNow.AddDays(8);
            MultilingualText = alert.BuildText(langIds);
            Title = alert.BuildTitle(langIds);
            Delivery = new UserRecipients()
            {
                DeliveryTo = new UserFilter() {
                    FilterType = 'E',
                }
            };

            ShowAlertOnAllSites = true;
        }

        /// <summary>
        /// Message of alert
        /// </summary>
        public TextTranslations MultilingualText { get; set; }

        /// <summary>
        /// Translation of Subject of alert
        /// </summary>
        public TextTranslations Title { get; set; }

        public ActivityActor Sender { get; set; }

        public UserRecipients Delivery { get; set; }

        public void SetStatus(SiteAlertStatus status)
        {
            Status = status;
            StatusDate = DateTime.UtcNow;
        }

        /// <summary>
        /// With isCopy true, the caller's title and dates are not taken, and the alert returns to
        /// Draft with a fresh StatusDate. Otherwise the title and all three dates are copied and
        /// Status stays unchanged.
        /// </summary>
        public void Update(SiteAlert alert, bool isCopy = false)
        {
            ShowLoginAlert = alert.ShowLoginAlert;
            ShowBannerAlert = alert.ShowBannerAlert;
            AlertSites = alert.AlertSites;
            ShowAlertOnAllSites = AlertSites.IsNullOrEmpty();
            Keywords = alert.Keywords;
            MultilingualText = alert.MultilingualText;
            HideAlertWhenRead = alert.HideAlertWhenRead;

            Sender = alert.Sender;

            // Recipients are merged into the existing object rather than replaced, so a null
            // Delivery is created first to receive them.
            if (Delivery == null)
            {
                Delivery = new UserRecipients();
            }
            Delivery.Update(alert.Delivery);

            if (isCopy)
            {
                Status = SiteAlertStatus.Draft;
                StatusDate = DateTime.UtcNow;
            }
            else
            {
                Title = alert.Title;
                DeliveryDate = alert.DeliveryDate;
                ExpirationDate = alert.ExpirationDate;
                MessageEndDate = alert.MessageEndDate;
            }
        }

        /// <summary>
        /// Hides the base method but calls it first, so Id generation and the expiration
        /// adjustments in SiteAlertBase still happen. A call through a SiteAlertBase-typed
        /// reference runs only the base checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix="")
        {
            var result = base.Validate(prefix);
            result.CheckRequiredAndValid(prefix + "TextTranslations", MultilingualText);

            // A missing Delivery is replaced with an empty one instead of being reported; an
            // existing Delivery is checked.
            if (Delivery == null)
            {
                Delivery = new UserRecipients();
            }
            else
            {
                result.CheckValid(prefix + "Delivery", Delivery);
            }

            ShowAlertOnAllSites = AlertSites.IsNullOrEmpty();

            return result;
        }

        public override string ToString()
        {
            return base.ToString();
        }

    }
}
