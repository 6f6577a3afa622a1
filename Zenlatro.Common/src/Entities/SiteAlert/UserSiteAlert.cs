/*
 * Builds one user-facing alert record from either a broadcast site alert, translated to the user's
 * language, or an existing notification. Equality and hash code depend only on Id, so two alerts
 * with the same Id match regardless of read state or text.
 */
using System;

namespace Zenlatro.Common.Entities.SiteAlert
{
    public class UserSiteAlert : UserSiteAlertBase, IEquatable<UserSiteAlert>
    {
        public UserSiteAlert()
        {
        }

        /// <summary>
        /// Title and message are looked up for langId and fall back to fallbackLangId. The item
        /// reference reuses the alert's Id.
        /// </summary>
        public UserSiteAlert(SiteAlert alert, bool isRead, int langId, int fallbackLangId)
        {
            Id = alert.Id;
            Item = new ItemReferenceBase
            {
                Id = alert.Id,
                Title = alert.Title.GetTranslatedText(langId, fallbackLangId, ""),
                ItemType = "BroadcastCenterAlert"
            };
            // A set delivery date takes precedence, so a scheduled alert is dated from delivery
            // rather than from creation.
            CreatedDate = alert.DeliveryDate ?? alert.CreatedDate;
            ExpirationDate = alert.ExpirationDate;
            Title = Item.Title;
            Message = alert.MultilingualText.GetTranslatedText(langId, fallbackLangId, "");
            IsBannerAlert = alert.ShowBannerAlert;
            IsLoginAlert = alert.ShowLoginAlert;
            HideWhenRead = alert.HideAlertWhenRead;
            IsRead = isRead;
            Sender = alert.Sender;
        }

        public UserSiteAlert(Notifications.Notification notification)
        {
            Id = notification.Id;
            Item = notification.Item;
            CreatedDate = notification.CreatedDate;
            Title = notification.Title;
            Message = notification.TranslatedMessage;
            // The banner and login flags come from the notification's "BA" and "LA" display codes.
            IsBannerAlert = notification.IsDisplayIn("BA");
            IsLoginAlert = notification.IsDisplayIn("LA");
            HideWhenRead = notification.HideWhenRead;
            IsRead = notification.IsRead;
            Sender = notification.Sender;
        }

        public string Title { get; set; }
        public string Message { get; set; }
        public ActivityStreams.ActivityActor Sender { get; set; }
        public bool IsLoginAlert { get; set; }
        public bool IsBannerAlert { get; set; }
        public bool HideWhenRead { get; set; }
        public bool IsRead { get; set; }

        bool IEquatable<UserSiteAlert>.Equals(UserSiteAlert other)
        {
            return other != null && other.Id.Equals(Id);
        }

        public bool Equals(UserSiteAlert other)
        {
            if (other == null)
                return false;

            return Id == other.Id;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UserSiteAlert);
        }

        /// <summary>
        /// Hashing on Id alone keeps hash-based collections consistent with Equals. Changing Id
        /// after insertion would strand the entry.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
