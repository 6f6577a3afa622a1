/*
 * Defines the fixed set of notification kinds as shared static instances. Each has a label, a flag
 * saying whether it concerns an item, and default singular and plural message templates with
 * double-brace placeholders. Lists group the kinds for lookups, ValueOf turns a label into an
 * instance with Unknown as the fallback, Clone makes a copy carrying a translated label, and
 * instances compare by Label alone.
 */
using Zenlatro.Common.Entities.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Notifications
{
    public sealed class NotificationType
    {
        /// <summary>
        /// The plural form replaces the sender with the RollUpCount placeholder and drops the
        /// data-interception attribute.
        /// </summary>
        public static readonly NotificationType Comment = new NotificationType(
            label: "Comment",
            needsItem: true,
            singularTemplate: "{{Sender.Name}} commented on <a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.Title}}</a>",
            pluralTemplate: "{{RollUpCount}} people commented on <a class='ak-spalink' href='{{Url}}'>{{Item.Title}}</a>"
            );

        public static readonly NotificationType Mention = new NotificationType(
            label: "Mention",
            needsItem: true,
            singularTemplate: "{{Sender.Name}} mentioned you in a comment on <a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.Title}}</a>",
            pluralTemplate: "{{RollUpCount}} people mentioned you in a comment on <a class='ak-spalink' href='{{Url}}'>{{Item.Title}}</a>"
            );

        /// <summary>
        /// With no plural template given, the constructor copies the singular one into
        /// DefaultPluralTemplate.
        /// </summary>
        public static readonly NotificationType Message = new NotificationType(
            label: "Message",
            needsItem: false,
            singularTemplate: "From {{Sender.Name}}: <b>{{Item.Title}}</b><br />{{Message}}"
            );

        public static readonly NotificationType ReviewCommentConcern = new NotificationType(
            label: "ReviewCommentConcern",
            needsItem: true,
            singularTemplate: @"Your comment has been flagged as potentially inappropriate. You will receive a notification once the review has been completed. Comment text: {{Message}}"
            );

        public static readonly NotificationType CommentModeratorReview = new NotificationType(
            label: "CommentModeratorReview",
            needsItem: true,
            singularTemplate: "<a class='ak-spalink' data-interception='off' href='{{Url}}'>A comment needs your review</a>"
            );

        /// <summary>
        /// DecideCommentConcern needs no item, unlike ReviewCommentConcern, and so it sits in
        /// NonItemNotificationTypes.
        /// </summary>
        public static readonly NotificationType DecideCommentConcern = new NotificationType(
            label: "DecideCommentConcern",
            needsItem: false,
            singularTemplate: @"Your comment has been reviewed with a final decision of {{Message}}"
            );

        public static readonly NotificationType Reaction = new NotificationType(
            label: "Reaction",
            needsItem: true,
            singularTemplate: "{{Sender.Name}} reacted to <a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.Title}}</a>",
            pluralTemplate: "{{RollUpCount}} people reacted to <a class='ak-spalink' href='{{Url}}'>{{Item.Title}}</a>"
            );

        //Posts
        public static readonly NotificationType PostFlagged = new NotificationType(
            label: "PostFlagged",
            needsItem: true,
            singularTemplate: @"Your post <a class='ak-spalink' data-interception='off' href='{{Item.Url}}'>{{Item.Title}}</a> has been flagged as potentially inappropriate and requires a moderator review. You will receive a notification once the review has been completed. Post text: {{Message}}"
            );

        public static readonly NotificationType PendingPostReview = new NotificationType(
            label: "PendingPostReview",
            needsItem: true,
            singularTemplate: "The post <a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.Title}}</a> is waiting for your review."
            );

        public static readonly NotificationType CompletedPostReview = new NotificationType(
            label: "CompletedPostReview",
            needsItem: true,
            singularTemplate: "Your post <a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.Title}}</a> has been reviewed with a final decision of {{Message}}"
            );

        //Teams/Process
        public static readonly NotificationType TeamProcessTaskInstance = new NotificationType(
            label: "ZenlatroFlowTask",
            needsItem: true,
            singularTemplate: "<a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.ItemType}}</a> {{Message}}",
            pluralTemplate: "<a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.ItemType}}</a> {{Message}}"
            );

        public static readonly NotificationType TeamProcessInstance = new NotificationType(
            label: "ZenlatroFlowInstance",
            needsItem: true,
            singularTemplate: "<a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.ItemType}}</a> {{Message}}",
            pluralTemplate: "<a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.ItemType}}</a> {{Message}}"
            );

        //Accolades
        public static readonly NotificationType Accolade = new NotificationType(
            label: "Accolade",
            needsItem: true,
            singularTemplate: "Congratulations, you have been given the <a class='ak-spalink' data-interception='off' href='{{Url}}'>{{Item.Title}} {{Item.ItemType}}</a> ",
            pluralTemplate: ""
            );

        /// <summary>
        /// Fallback for unmatched or empty labels in ValueOf; it is not in any of the lists.
        /// </summary>
        public static readonly NotificationType Unknown = new NotificationType(
            label: "Unknown",
            needsItem: false,
            singularTemplate: "You received a new <a class='ak-spalink' data-interception='off' href='{{Url}}'>notification</a>",
            pluralTemplate: "You received {{RollUpCount}} new <a class='ak-spalink' href='{{Url}}'>notifications</a>"
            );

        /// <summary>
        /// Static fields initialize in textual order, so these lists must stay below the instances
        /// they hold, or they would capture nulls. This list decides which labels ValueOf
        /// recognizes.
        /// </summary>
        public static readonly List<NotificationType> NotificationTypes = new List<NotificationType>()
        {
            Accolade,
            Comment,
            Mention,
            Message,
            ReviewCommentConcern,
            CommentModeratorReview,
            DecideCommentConcern,
            Reaction,
            TeamProcessInstance,
            TeamProcessTaskInstance
        };

        /// <summary>
        /// Together with NonItemNotificationTypes, this splits NotificationTypes by NeedsItem:
        /// eight kinds need an item and two do not, so a new kind belongs in one of them.
        /// </summary>
        public static readonly List<NotificationType> ItemNotificationTypes = new List<NotificationType>()
        {
            Accolade,
            Comment,
            Mention,
            Reaction,
            ReviewCommentConcern,
            CommentModeratorReview,
            TeamProcessInstance,
            TeamProcessTaskInstance
        };

        public static readonly List<NotificationType> NonItemNotificationTypes = new List<NotificationType>()
        {
            Message,
            DecideCommentConcern
        };

        public static readonly List<NotificationType> TeamProcessNotificationTypes = new List<NotificationType>()
        {
            TeamProcessInstance,
            TeamProcessTaskInstance
        };

        /// <summary>
        /// Holds the same labels in the same order as NotificationTypes, so adding a kind means
        /// updating both.
        /// </summary>
        public static readonly List<string> NotificationTypeLabels = new List<string>()
        {
            Accolade.Label,
            Comment.Label,
            Mention.Label,
            Message.Label,
            ReviewCommentConcern.Label,
            CommentModeratorReview.Label,
            DecideCommentConcern.Label,
            Reaction.Label,
            TeamProcessInstance.Label,
            TeamProcessTaskInstance.Label
        };

        /// <summary>
        /// Private, so the static instances and Clone are the only sources of values.
        /// TranslatedLabel starts equal to the label.
        /// </summary>
        private NotificationType(string label, bool needsItem, string singularTemplate, string pluralTemplate = null)
        {
            Label = label;
            TranslatedLabel = label;
            NeedsItem = needsItem;
            DefaultSingularTemplate = singularTemplate;
            DefaultPluralTemplate = pluralTemplate ?? singularTemplate;
        }

        /// <summary>
        /// Label and NeedsItem can be set on the shared static instances, so changing one affects
        /// every user of that field; Clone gives a separate object.
        /// </summary>
        public string Label { get; set; }

        public string TranslatedLabel { get; set; }

        public bool NeedsItem { get; set; }

        public string DefaultSingularTemplate { get; }

        public string DefaultPluralTemplate { get; }

        /// <summary>
        /// Lookup ignores case: "comment" and "COMMENT" both give Comment, while any label outside
        /// NotificationTypes gives Unknown.
        /// </summary>
        public static NotificationType ValueOf(string typeLabel)
        {
            if (typeLabel.IsNullOrEmpty())
                return Unknown;

            return NotificationTypes.Find((nt) => typeLabel.Equals(nt.Label, StringComparison.OrdinalIgnoreCase)) ?? Unknown;
        }

        public override string ToString()
        {
            return "NotificationType = " + Label;
        }

        /// <summary>
        /// Any other runtime type, and null, is unequal; otherwise the typed overload decides.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            return Equals((NotificationType)obj);
        }

        /// <summary>
        /// Compares only Label values, so a Clone with a different TranslatedLabel equals its
        /// source, and templates and NeedsItem play no part.
        /// </summary>
        public bool Equals(NotificationType nt)
        {
            return nt != null &&
                   Label.Nvl("x").Equals(nt.Label.Nvl("y"));
        }

        public override int GetHashCode()
        {
            // Hashes the same Label that Equals compares, so equal instances land in the same hash
            // bucket.
            return this.Label.GetHashCode();
        }

        public NotificationType Clone(string translatedLabel)
        {
            // Passes the already resolved plural template, so the copy keeps exactly the source's
            // templates.
            return new NotificationType(Label, NeedsItem, DefaultSingularTemplate, DefaultPluralTemplate) { TranslatedLabel = translatedLabel };
        }
    }
}
