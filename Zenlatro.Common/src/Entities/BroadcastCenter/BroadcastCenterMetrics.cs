/*
 * Collects delivery counts per channel for one corporate message or email newsletter in a set
 * where each channel, plus a Total entry, appears once. The constructors seed the set from the
 * source item. AddDeliveryCounts then merges later counts into one channel and into Total together
 * and stamps CompletedDate, while CalculateTotalDelivery rebuilds Total from scratch by summing
 * every other entry. DeliveryMetrics compares only by its type name, which is what lets the set
 * find a channel's entry and update it in place.
 */
using Zenlatro.Common.Entities.CorporateMessaging;
using Zenlatro.Common.Entities.EmailNewsletter;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.BroadcastCenter;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class BroadcastCenterMetrics : IValidatable
    {
        /// <summary>
        /// Channel names used as DeliveryMetrics.DeliveryType; DeliveryTotal marks the summed entry
        /// that the methods below treat specially.
        /// </summary>
        public const string DeliveryEmail = "Email";
        public const string DeliveryNotification = "Notification";
        public const string DeliverySms = "Sms";
        public const string DeliveryPushNotification = "PushNotification";
        public const string DeliveryTeams = "Teams";
        public const string DeliveryTotal = "Total";

        public BroadcastCenterMetrics()
        {
            Delivery = new HashSet<DeliveryMetrics>()
            {
                new DeliveryMetrics(DeliveryTotal, 0, 0)
            };
        }

        /// <summary>
        /// Delivery is assigned by reference, so the new object and the source share one set, and
        /// count changes made through either show in both.
        /// </summary>
        public BroadcastCenterMetrics(BroadcastCenterMetrics src)
        {
            Id = src.Id;
            ItemType = src.ItemType;
            AuthorName = src.AuthorName;
            Title = src.Title;
            CreatedDate = src.CreatedDate;
            DeliveryDate = src.DeliveryDate;
            CompletedDate = src.CompletedDate;
            Delivery = src.Delivery;
        }

        public BroadcastCenterMetrics(CorporateMessage cm)
        {
            Id = cm.Id;
            ItemType = ItemType.CorporateMessage;
            AuthorName = cm.Author.Name;
            Title = cm.Title;
            CreatedDate = cm.CreatedDate;
            // A message without a delivery date takes the current UTC time.
            DeliveryDate = cm.DeliveryDate ?? DateTime.UtcNow;
            Delivery = new HashSet<DeliveryMetrics>()
            {
                new DeliveryMetrics(DeliveryTotal, 0, 0)
            };

            if (cm.SendEmails)
            {
                Delivery.Add(new DeliveryMetrics(DeliveryEmail, cm.EmailDelivery));
            }

            if (cm.SendNotifications)
            {
                Delivery.Add(new DeliveryMetrics(DeliveryNotification, cm.NotificationDelivery));
            }

            if (cm.SendPushNotification)
            {
                Delivery.Add(new DeliveryMetrics(DeliveryPushNotification, cm.PushNotificationDelivery));
            }

            if (cm.SendSms)
            {
                Delivery.Add(new DeliveryMetrics(DeliverySms, cm.SmsDelivery));
            }

            if (cm.SendToTeams)
            {
                Delivery.Add(new DeliveryMetrics(DeliveryTeams, cm.TeamsDelivery));
            }

            // The Total entry was seeded with zeros above; this call overwrites it with the sums
            // of the channels just added.
            CalculateTotalDelivery();
        }

        public BroadcastCenterMetrics(EmailNewsletter.EmailNewsletter en)
        {
            Id = en.Id;
            ItemType = ItemType.EmailNewsletter;
            AuthorName = en.Author.Name;
            Title = en.Title;
            DeliveryDate = en.DeliveryDate ?? DateTime.UtcNow;
            // Email is the only channel here, so Total is given the same counts directly instead
            // of through CalculateTotalDelivery.
            Delivery = new HashSet<DeliveryMetrics>()
            {
                new DeliveryMetrics(DeliveryEmail, en.Delivery),
                new DeliveryMetrics(DeliveryTotal, en.Delivery)
            };
        }

        public string Id { get; set; }
        public ItemType ItemType { get; set; }
        public TextTranslations Title { get; set; }
        public string AuthorName { get; set; }
        public DateTime CreatedDate { get; set; }
        public DateTime? CompletedDate { get; private set; }
        public DateTime DeliveryDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        public HashSet<DeliveryMetrics> Delivery { get; private set; }

        /// <summary>
        /// Sums every non-Total entry into the Total entry and adds a Total entry if none exists.
        /// For example, Email at 10 delivered and 2 failed plus Sms at 4 and 1 give Total 14 and 3.
        /// A null set is replaced by a zero Total, and no sums are taken.
        /// </summary>
        public void CalculateTotalDelivery()
        {
            var failed = 0;
            var delivered = 0;

            if (Delivery == null)
            {
                Delivery = new HashSet<DeliveryMetrics>()
                {
                    new DeliveryMetrics(DeliveryTotal, 0, 0)
                };
                return;
            }

            DeliveryMetrics total = null;
            foreach(var d in Delivery)
            {
                if(DeliveryTotal.Equals(d.DeliveryType))
                {
                    total = d;
                    continue;
                }

                failed += d.FailedDeliveryCount;
                delivered += d.DeliveryCount;
            }

            if (total == null)
            {
                Delivery.Add(new DeliveryMetrics(DeliveryTotal, delivered, failed));
                return;
            }

            total.DeliveryCount = delivered;
            total.FailedDeliveryCount = failed;
        }

        /// <summary>
        /// Adds counts to one channel and to Total together; the validator rejects an empty type or
        /// Total itself as the type.
        /// </summary>
        public void AddDeliveryCounts(string deliveryType, int delivered, int failed)
        {
            Validator.AssertNotEmpty(nameof(deliveryType), deliveryType);
            Validator.AssertIsFalse(DeliveryTotal.Equals(deliveryType), nameof(deliveryType),
                $"don't use {nameof(AddDeliveryCounts)} to set {nameof(DeliveryTotal)}; use {nameof(CalculateTotalDelivery)}");

            // With no entries yet, Total and the channel both start at the given counts.
            if (Delivery == null || Delivery.Count == 0)
            {
                Delivery = new HashSet<DeliveryMetrics>()
                {
                    new DeliveryMetrics(DeliveryTotal, delivered, failed),
                    new DeliveryMetrics(deliveryType, delivered, failed)
                };
            }
            else
            {
                // Existing entries are changed in place, which keeps the set intact because their
                // hash depends only on DeliveryType. The Add calls then insert an entry only if it
                // was newly made and do nothing for one already present. For example, Total 5/1
                // and Email 5/1 plus Sms 3/2 adds Sms 3/2 and makes Total 8/3.
                var metric = Delivery.FirstOrDefault(d => deliveryType.Equals(d.DeliveryType)) ?? new DeliveryMetrics(deliveryType, 0, 0);
                var total = Delivery.FirstOrDefault(d => DeliveryTotal.Equals(d.DeliveryType)) ?? new DeliveryMetrics(DeliveryTotal, 0, 0);

                metric.DeliveryCount += delivered;
                metric.FailedDeliveryCount += failed;
                total.DeliveryCount += delivered;
                total.FailedDeliveryCount += failed;

                Delivery.Add(metric);
                Delivery.Add(total);
            }

            // CompletedDate moves to the current UTC time on each call that passes the checks.
            CompletedDate = DateTime.UtcNow;
        }

        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();
            response.CheckRequired("Id", Id);
            response.CheckRequired("ItemType", ItemType);
            return response;
        }

        public override string ToString()
        {
            return $"{ItemType} Metrics: {Id}";
        }

        public class DeliveryMetrics
        {
            public DeliveryMetrics()
            {
            }

            /// <summary>
            /// The delivered count comes from the recipients' ToRecipientCount.
            /// </summary>
            public DeliveryMetrics(string deliveryType, UserRecipients delivery)
            {
                DeliveryType = deliveryType;
                DeliveryCount = delivery.ToRecipientCount;
                FailedDeliveryCount = delivery.FailedDeliveryCount;
            }

            public DeliveryMetrics(string deliveryType, int delivered, int failed)
            {
                DeliveryType = deliveryType;
                DeliveryCount = delivered;
                FailedDeliveryCount = failed;
            }

            public string DeliveryType { get; set; }
            public int DeliveryCount { get; set; } = 0;
            public int FailedDeliveryCount { get; set; } = 0;

            /// <summary>
            /// This requires the exact same runtime type, so an instance of a derived type never
            /// equals a DeliveryMetrics.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null || GetType() != obj.GetType())
                {
                    return false;
                }

                return Equals((DeliveryMetrics)obj);
            }

            /// <summary>
            /// Equality, like GetHashCode, looks only at DeliveryType and ignores the counts, so a
            /// set keeps one entry per channel name.
            /// </summary>
            public bool Equals(DeliveryMetrics dm)
            {
                return dm != null && Validator.Nvl(DeliveryType, "x").Equals(Validator.Nvl(dm.DeliveryType, "y"));
            }

            public override int GetHashCode()
            {
                return DeliveryType == null ? 0 : DeliveryType.GetHashCode();
            }
        }
    }
}
