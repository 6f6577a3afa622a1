/*
 * Holds one notification for one recipient, stored as a Cosmos entity and rendered on demand.
 * Validate fills in defaults, checks required fields against the notification type and syncs ttl
 * with ExpirationDate before the entity is saved. BuildTitleAndUrl takes the recipient's
 * preferences and language. If Url is empty it first fills Url from a URL template. It then picks
 * a singular or plural title template by RollUpCount and replaces each {{...}} token with
 * notification, item or Extend values. AddRollUpSender and AddToRollUp fold later events into an
 * existing notification, which switches rendering to the plural template.
 */
using Newtonsoft.Json;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Exceptions;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Zenlatro.Common.Entities.Notifications
{
    /// <summary>
    /// Represents a single notification for a user.
    /// </summary>
    public class Notification : NotificationBase, IAzureResource, ICosmosEntity, IValidatable
    {
        /// <summary>
        /// One static instance shared by every caller, so changes made through any reference are
        /// seen by all.
        /// </summary>
        public static readonly ActivityActor SenderActivityStreams = new ActivityActor
        {
            Type = ActivityActor.TypeSystem,
            Name = "ActivityStream"
        };

        /// <summary>
        /// Prefix used both as EntityType and as the first part of the partition key built by
        /// BuildPartitionKey.
        /// </summary>
        public static readonly string Entity_Type = "N-";

        /// <summary>
        /// The lazy quantifier makes "{{A}} and {{B}}" yield two matches instead of one match
        /// spanning both; group 1 captures the whole token, braces included, which is what the
        /// switch statements compare against.
        /// </summary>
        private const string TokenPattern = @"({{.+?}})";
        public const string NotificationTypeReplacementToken = "{{Type}}";
        public const string ItemTypeReplacementToken = "{{Item.ItemType}}";
        public const string ItemTitleReplacementToken = "{{Item.Title}}";
        public const string ItemUrlReplacementToken = "{{Item.Url}}";
        public const string MessageReplacementToken = "{{Message}}";
        public const string CreatedDateReplacementToken = "{{CreatedDate}}";
        public const string RollupCountReplacementToken = "{{RollUpCount}}";
        public const string SenderNameReplacementToken = "{{Sender.Name}}";
        public const string RecipientNameReplacementToken = "{{Recipient.Name}}";
        public const string RecipientGivenNameReplacementToken = "{{Recipient.GivenName}}";
        public const string NotificationUrlReplacementToken = "{{Url}}";
        public const string ItemIdReplacementToken = "{{Item.Id}}";
        public const string ItemParentIdReplacementToken = "{{Item.ParentId}}";
        // Not every replacement token must be in the template, but only the ones in the template will be replaced.
        public const string NotificationIdReplacementToken = "{{Id}}";
        public const string RecipientIdReplacementToken = "{{Recipient.Id}}";
        public const string RecipientUserPrincipalNameReplacementToken = "{{Recipient.UserPrincipalName}}";
        public const string TenantIdReplacementToken = "{{TenantId}}";
        public const string SiteIdReplacementToken = "{{SiteId}}";

        public static readonly List<string> TitleReplacementTokens = new List<string> {
            CreatedDateReplacementToken, RollupCountReplacementToken, SenderNameReplacementToken, RecipientNameReplacementToken, RecipientGivenNameReplacementToken, NotificationTypeReplacementToken, NotificationUrlReplacementToken,
            ItemTypeReplacementToken, ItemParentIdReplacementToken, ItemUrlReplacementToken, MessageReplacementToken
            };
        /// <summary>
        /// Tokens usable in the URL template chosen when the notification has no item id.
        /// </summary>
        public static readonly List<string> UrlNoItemReplacementTokens = new List<string>
        {
            NotificationTypeReplacementToken, NotificationIdReplacementToken, RecipientIdReplacementToken, RecipientUserPrincipalNameReplacementToken, TenantIdReplacementToken, SiteIdReplacementToken
        };
        /// <summary>
        /// Starts as a copy of UrlNoItemReplacementTokens and adds the item tokens, so it is a
        /// superset; later changes to either list do not affect the other.
        /// </summary>
        public static readonly List<string> UrlItemReplacementTokens = new List<string>(UrlNoItemReplacementTokens) {
            ItemIdReplacementToken, ItemTypeReplacementToken
            };


        public bool IsRead { get; set; } = false;
        /// <summary>
        /// A count of 1 means a single event and selects the singular title; each AddToRollUp
        /// raises it, and any value above 1 selects the plural template.
        /// </summary>
        public uint RollUpCount { get; set; } = 1;

        [JsonConstructor]
        public Notification()
        {
        }

        public Notification(NotificationBase nb) : base(nb) { }

        /// <summary>
        /// The record Id. (This is the same as the id field, but is required in some queries).
        /// </summary>
        public string Id
        {
            get;
            set;
        }
        /// <summary>
        /// The notification sender.
        /// </summary>
        public ActivityActor Sender
        {
            get;
            set;
        }
        public string Title { get; private set; }
        /// <summary>
        /// A rich text message with support for multiple languages.
        /// If the message is set, it will be used during rendering and
        /// the item will be ignored for text/title purposes.
        /// </summary>
        public TextTranslations Message { get; set; }
        /// <summary>
        /// The UTC creation date.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        /// <summary>
        /// Added if this is a RollUp notification to indicate who were the other senders beyond Sender.
        /// </summary>
        public HashSet<ActivityActor> RollUpSenders { get; set; }
        /// <summary>
        /// The singular form of the title template, can be set to override the default for the type.
        /// </summary>
        public TextTranslations SingularTitleTemplate { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        /// <summary>
        /// 30 days, 2,592,000 seconds; used when ttl is unset and no ExpirationDate is given.
        /// </summary>
        public const long DefaultTtlSecs = 30 * 24 * 3600;

        /// <summary>
        /// Keep in sync with Cosmos Client partition key path
        /// </summary>
        public string PartitionKey { get => BuildPartitionKey(Recipient?.Id, SiteId); }

        public string EntityType => Entity_Type;

        /// <summary>
        /// Lower-case mirror of Id, exposed as the Cosmos document id.
        /// </summary>
        public string id => Id;

        /// <summary>
        /// Seconds until Cosmos expires the document. SyncExpirationAndTtl treats 0 as unset and
        /// leaves negative values alone, so -1 keeps its Cosmos meaning of no expiry.
        /// </summary>
        public long ttl { get; set; }

        /// <summary>
        /// Set notification's ExpirationDate and ttl data field(s)
        /// </summary>
        public void SyncExpirationAndTtl(long defaultTtlSecs = DefaultTtlSecs)
        {
            // ExpirationDate wins when present: ttl becomes the remaining seconds, or 1 if that
            // moment has passed. Without it, a ttl of 0 becomes the default and a positive ttl is
            // kept. In both of those cases ExpirationDate is then derived from ttl. A negative ttl
            // with no date changes nothing.
            DateTime nowUTC = DateTime.UtcNow;
            if (ExpirationDate.HasValue)
            {
                if (ExpirationDate.Value <= nowUTC)
                {
                    this.ttl = 1;// immediate expiration
                }
                else
                {
                    // The cast truncates fractional seconds; an expiration 7200.8 seconds away
                    // gives ttl 7200.
                    this.ttl = (long)(ExpirationDate.Value - nowUTC).TotalSeconds;
                }
            }
            else if (this.ttl > -1)
            {
                // A zero or negative default is raised to 1 so an unset ttl never stays 0.
                defaultTtlSecs = defaultTtlSecs > 0 ? defaultTtlSecs : 1;
                if (this.ttl == 0)
                {
                    this.ttl = defaultTtlSecs;
                }
                // Computed from the current time, so each call on the same ttl pushes
                // ExpirationDate later.
                this.ExpirationDate = nowUTC.AddSeconds(this.ttl);
            }
        }

        /// <summary>
        /// Enhanced validation prior to persisting the model.
        /// </summary>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public ValidationResponse Validate(string prefix)
        {
            // Besides collecting errors, this call changes the entity: it may assign Id and
            // RollUpCount, replace a null DisplayIn, and set ttl and ExpirationDate.
            ValidationResponse errors = new ValidationResponse();
            // An empty Id gets a fresh GUID, so a stored notification always has its own id.
            if (Validator.IsNullOrEmpty(this.Id, false))
            {
                // bypass default recipient logic by setting id
                this.Id = Guid.NewGuid().ToString();
            }
            if (RollUpCount == 0)
            {
                // normalize RollupCount to default
                RollUpCount = 1;
            }
            errors.CheckRequired(prefix + nameof(TenantId), this.TenantId, false);
            errors.CheckRequired(prefix + nameof(SiteId), this.SiteId, false);
            errors.CheckRequiredAndValid(prefix + nameof(Recipient), Recipient);
            if (this.Message != null)
            {
                errors.CheckValid(nameof(Message), this.Message);
            }
            else
            {
                // Without a Message the notification must carry an Item for the title to come
                // from.
                errors.CheckIsTrue(this.Item != null, nameof(Item), "either item or message must be provided");
            }

            // CheckRequired returns whether the value is present, so the type lookup runs only for
            // a non-empty Type.
            if (errors.CheckRequired(prefix + nameof(Type), Type, false))
            {
                NotificationType checkType = NotificationType.ValueOf(Type);
                // Item checks run only for a known type; unknown types stop at this error.
                if (errors.CheckIsTrue(checkType != null && NotificationType.Unknown != checkType, prefix + nameof(Type), "Unsupported notification type"))
                {
                    if (checkType.NeedsItem)
                    {
                        errors.CheckRequired(prefix + nameof(Item), Item);
                        errors.CheckValid(prefix + nameof(Item) + ".", Item);
                    }
                }
            }
            if (this.DisplayIn == null)
            {
                this.DisplayIn = new HashSet<string>();  // Normalize the value of DisplayIn to be [] if passed as null.
            }
            else
            {
                ValidateDisplayIn(errors, nameof(DisplayIn), this.DisplayIn);
            }
            if (this.ExpirationDate.HasValue || this.ttl == 0)
            {
                // ttl is only recomputed when an expiration date exists or ttl is unset (0).
                // Otherwise any ttl the caller sent is kept as it is.
                this.SyncExpirationAndTtl(DefaultTtlSecs);
            }
            return errors;
        }

        /// <summary>
        /// add rollup sender, if not already a sender
        /// </summary>
        /// <param name="sender"></param>
        public void AddRollUpSender(ActivityActor sender)
        {
            // A null sender is ignored.
            if (sender == null)
                return;
            if (RollUpSenders == null)
            {
                RollUpSenders = new HashSet<ActivityActor>();
            }
            // Duplicate detection relies on ActivityActor's equality and hash code, as HashSet
            // does.
            if (!RollUpSenders.Contains(sender))
            {
                RollUpSenders.Add(sender);
            }
        }

        /// <summary>
        /// rebuilds the title based on type and rollupcount
        /// </summary>
        /// <returns></returns>
        private string BuildTitle(string singularTemplate, string pluralTemplate, string transType, string transItemType)
        {
            // RollUpCount 1 takes the singular template and falls back to the plural; RollUpCount
            // 3 takes the plural and falls back to the singular.
            string template = RollUpCount <= 1 ? (singularTemplate ?? pluralTemplate) : (pluralTemplate ?? singularTemplate);
            if (string.IsNullOrEmpty(template))
            {
                return BuildDefaultTitle();
            }
            // Matches come from the template as it was before any replacement. Replace swaps every
            // occurrence, so a repeated token is fully handled at its first match and later
            // matches change nothing.
            MatchCollection matches = Regex.Matches(template, TokenPattern);
            foreach (Match m in matches)
            {
                string append, token = m.Groups[1].Value;
                switch (token)
                {
                    case CreatedDateReplacementToken:
                        template = template.Replace(CreatedDateReplacementToken, this.CreatedDate.ToString());
                        break;
                    case RollupCountReplacementToken:
                        template = template.Replace(RollupCountReplacementToken, this.RollUpCount.ToString());
                        break;
                    case SenderNameReplacementToken:
                        // string.Replace with a null value removes the token, so a missing sender
                        // renders as empty text.
                        template = template.Replace(SenderNameReplacementToken, this.Sender?.Name);
                        break;
                    case RecipientNameReplacementToken:
                        template = template.Replace(RecipientNameReplacementToken, this.Recipient?.Name);
                        break;
                    case RecipientGivenNameReplacementToken:
                        template = template.Replace(RecipientGivenNameReplacementToken, this.Recipient?.GivenName);
                        break;
                    case NotificationTypeReplacementToken:
                        template = template.Replace(NotificationTypeReplacementToken, transType);
                        break;
                    case NotificationUrlReplacementToken:
                        // {{Url}} prefers the notification Url, {{Item.Url}} below prefers the
                        // item Url; each falls back to the other.
                        template = template.Replace(NotificationUrlReplacementToken, this.Url ?? this.Item?.Url);
                        break;
                    case MessageReplacementToken:
                        template = template.Replace(MessageReplacementToken, TranslatedMessage);
                        break;
                    case ItemIdReplacementToken:
                        // Unlike the other cases, {{Item.Id}} stays in the title when there is no
                        // item id.
                        append = this.Item?.Id;
                        if (append != null)
                        {
                            template = template.Replace(ItemIdReplacementToken, append);
                        }
                        break;
                    case ItemTypeReplacementToken:
                        template = template.Replace(ItemTypeReplacementToken, transItemType);
                        break;
                    case ItemTitleReplacementToken:
                        // Without an item title, the translated item type is shown instead.
                        template = template.Replace(ItemTitleReplacementToken, this.Item?.Title ?? transItemType);
                        break;

                    case ItemParentIdReplacementToken:
                        template = template.Replace(ItemParentIdReplacementToken, this.Item?.ParentId);
                        break;
                    case ItemUrlReplacementToken:
                        template = template.Replace(ItemUrlReplacementToken, this.Item?.Url ?? this.Url);
                        break;
                    default:
                        // Any other token names an Extend entry: "{{Project}}" becomes the key
                        // "Project", and a missing key renders as "".
                        string extendPropertyName = token.Substring(2, token.Length - 4);
                        template = template.Replace(token, GetExtendProperty(extendPropertyName));
                        break;
                }
            }
            // Title is stored as a side effect as well as returned.
            this.Title = template;
            return this.Title;
        }

        /// <summary>
        /// Url is built before the title so {{Url}} can use it. With null prefs neither step uses
        /// preferences: a default title is built and Url is left as it is. A type with no templates
        /// also gets the default title, but after Url has been filled.
        /// </summary>
        public string BuildTitleAndUrl(NotificationPreferences prefs, int languageId, int fallbackLanguageId)
        {
            if (prefs == null)
            {
                return BuildDefaultTitle();
            }
            if (Validator.IsNullOrEmpty(this.Url, false))
            {
                BuildTemplateUrl(prefs);
            }
            NotificationTitleTemplates templates;
            if (!prefs.NotificationTitleTemplates.TryGetValue(this.Type, out templates))
            {
                return BuildDefaultTitle();
            }

            // No item gives "", a translation entry gives the translated label, otherwise the raw
            // ItemType is used; a null ItemType is looked up under the key "Unknown".
            string transItemType = (this.Item == null) ? "" : prefs.ItemTypesTranslations != null && prefs.ItemTypesTranslations.TryGetValue(this.Item?.ItemType ?? "Unknown", out TextTranslations transIt) ?
                transIt.GetTranslatedText(languageId, fallbackLanguageId, this.Item.ItemType) : this.Item.ItemType;

            // Stored so BuildTitle can substitute {{Message}}; "" when the message has no
            // translations.
            TranslatedMessage = this.Message != null && !Validator.IsNullOrEmpty(this.Message.Translations) ?
                this.Message.GetTranslatedText(languageId, fallbackLanguageId,"") : "";

            string transType = templates.TypeTranslations.GetTranslatedText(languageId, fallbackLanguageId, this.Type);
            // A per-notification singular override wins, falling back to the preferences' singular
            // template for the language.
            string singular = this.SingularTitleTemplate == null ?
                templates.GetSingularTemplate(languageId, fallbackLanguageId) :
                this.SingularTitleTemplate.GetTranslatedText(languageId, fallbackLanguageId, templates.GetSingularTemplate(languageId, fallbackLanguageId));
            string plural = templates.GetPluralTemplate(languageId, fallbackLanguageId);
            return BuildTitle(singular, plural, transType, transItemType);
        }

        private string BuildDefaultTitle()
        {
            var checkType = NotificationType.ValueOf(this.Type);
            // The default title uses the type's built-in templates, or the raw Type string, with
            // untranslated type and item-type values.
            return BuildTitle(checkType.DefaultSingularTemplate ?? this.Type, checkType.DefaultPluralTemplate ?? this.Type, this.Type, this.Item?.ItemType);
        }
        /// <summary>
        /// Rebuild the Url based on preference url templates and since the url is a suffix to tenant url,
        /// primarily site id depended.
        /// Not all templates are supported/passed depending on context.
        /// </summary>
        /// <param name="prefs"></param>
        /// <returns></returns>
        public string BuildTemplateUrl(NotificationPreferences prefs)
        {
            // With no preferences or no matching template, the current Url is returned unchanged.
            if (prefs == null)
            {
                return this.Url;
            }
            // The with-item template is chosen only when Item exists and has a non-empty Id; an
            // item without an Id uses the no-item template.
            string template = this.Item != null && !Validator.IsNullOrEmpty(Item.Id, false) ? prefs.NotificationWithItemUrlTemplate : prefs.NotificationNoItemUrlTemplate;
            if (Validator.IsNullOrEmpty(template, false))
            {
                return this.Url;
            }
            MatchCollection matches = Regex.Matches(template, TokenPattern);
            foreach (Match m in matches)
            {
                string token = m.Groups[1].Value;
                switch (token)
                {
                    case NotificationTypeReplacementToken:
                        template = template.Replace(NotificationTypeReplacementToken, this.Type);
                        break;
                    case NotificationIdReplacementToken:
                        template = template.Replace(NotificationIdReplacementToken, this.Id);
                        break;
                    case RecipientIdReplacementToken:
                        template = template.Replace(RecipientIdReplacementToken, this.Recipient?.Id);
                        break;
                    case RecipientUserPrincipalNameReplacementToken:
                        template = template.Replace(RecipientUserPrincipalNameReplacementToken, this.Recipient?.UserPrincipalName);
                        break;
                    case TenantIdReplacementToken:
                        template = template.Replace(TenantIdReplacementToken, this.TenantId);
                        break;
                    case SiteIdReplacementToken:
                        template = template.Replace(SiteIdReplacementToken, this.SiteId);
                        break;
                    case ItemIdReplacementToken:
                        template = template.Replace(ItemIdReplacementToken, Item.Id);
                        break;
                    case ItemTypeReplacementToken:
                        template = template.Replace(ItemTypeReplacementToken, Item.ItemType);
                        break;
                    default:
                        // Same Extend lookup as in BuildTitle: the token without its braces is the
                        // key.
                        string extendPropertyName = token.Substring(2, token.Length - 4);
                        template = template.Replace(token, GetExtendProperty(extendPropertyName));
                        break;
                }
            }
            // Replaces any existing Url with the rendered template.
            this.Url = template;
            return this.Url;
        }

        public static string BuildPartitionKey(string recipientId, string siteId)
        {
            // Recipient "u1" on site "s1" gives "N-u1s1"; a null part adds nothing.
            return Entity_Type + recipientId + siteId;
        }

        public void AddToRollUp()
        {
            // Refreshing CreatedDate moves the rolled-up notification to the current time, and a
            // count above 1 selects the plural title.
            this.RollUpCount++;
            this.CreatedDate = DateTime.UtcNow;
        }

        public string GetExtendProperty(string propertyName)
        {
            // Returns "" rather than null when Extend is empty, the name is empty or the key is
            // absent, so callers can substitute it directly.
            if (!Validator.IsNullOrEmpty(Extend) && !string.IsNullOrEmpty(propertyName) && Extend.ContainsKey(propertyName))
            {
                return Extend[propertyName];
            }
            else
            {
                return "";
            }
        }

        public override string ToString()
        {
            // Produces e.g. "Customer:t1/s1, EntityType:N-, id:abc, Type=Mention,
            // Recipient.Name:Ana".
            return "Customer:" + this.TenantId + "/" + this.SiteId +
                ", EntityType:" + this.EntityType +
                ", id:" + this.id +
                ", Type=" + this.Type + ", Recipient.Name:" + this.Recipient?.Name;
        }

        /// <summary>
        /// does not allow tracking for rolled up notifications
        /// </summary>
        /// <returns></returns>
        public bool RequiresReadReceiptTracking()
        {
            // Only an important, single (not rolled-up) notification that has an item needs read
            // tracking.
            return IsImportant && Item != null && RollUpCount <= 1;
        }

    }
}
