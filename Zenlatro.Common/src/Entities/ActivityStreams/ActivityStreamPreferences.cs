/*
 * Holds one site's activity stream settings as a single Cosmos document: email subject and body
 * templates in several languages, the labels for the built-in posts subscription, and the tenant
 * and site they belong to. Validate checks tenant and site, then fills any empty translation set
 * with a one-entry English (US) default from the static Default* factories. Callers that need
 * translations present should therefore run Validate first. BuildPostsSubscription turns the
 * stored labels into the fixed user-content posts subscription for a requested language. The
 * partition key comes from the site and the document id is a constant, so each site partition
 * holds one such document.
 */
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class ActivityStreamPreferences : IAzureResource, ICosmosEntity, IValidatable
    {
        /// <summary>
        /// Every instance reports this value as its Cosmos id. Because the partition key changes
        /// per site, this gives one preferences document per site partition.
        /// </summary>
        public const string Id = "1";   // There should only be one
        /// <summary>
        /// Placeholders that ReplaceTokens swaps for values from a UserStreamActivity.
        /// DefaultEmailBody embeds the URL and name tokens literally in its HTML.
        /// </summary>
        public const string EmailTokenOName = "{{Activity.Object.Name}}";
        public const string EmailTokenOContent = "{{Activity.Object.Content}}";
        public const string EmailTokenZenlatroUrl = "{{ZenlatroUrl}}";
        /// <summary>
        /// Prefix for the partition key. For example, site "abc" gives "ASPabc".
        /// </summary>
        public static readonly string Entity_Type = "ASP";

        public const string DefaultGroupEventSubscriptionId = "aaaaaaaa-aaaa-aaaa-aaaa-aaaaaaaaaaaa";
        public const string DefaultGroupEventSubscriptionName = "Posts";
        /// <summary>
        /// Static template carrying the same id, name, required flag and activity type that
        /// BuildPostsSubscription sets on each subscription it builds.
        /// </summary>
        private static readonly EventSubscriptionBase DefaultGroupEventSubscription = new EventSubscriptionBase()
        {
            Id = DefaultGroupEventSubscriptionId,
            Name = DefaultGroupEventSubscriptionName,
            IsRequired = true,
            MonitoredResourceType = new IdName(MonitoredResourceType.UserContentId, MonitoredResourceType.UserContentName),
            ActivityType = "Note"
        };

        public string StreamActivityUrlTemplate { get; set; }
        public bool AllowEmail { get; set; } = false;
        public TextTranslations EmailSubject { get; set; } = new TextTranslations();
        public TextTranslations EmailBody { get; set; } = new TextTranslations();
        public PunchClockEntry LastModified { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public TextTranslations PostsSubscriptionLabels { get; set; } = new TextTranslations();

        /// <summary>
        /// Only TenantId and SiteId can add errors, with the prefix put before their names. The
        /// three translation sets are repaired in place, not reported, so an empty email subject
        /// never fails validation.
        /// </summary>
        public Rest.ValidationResponse Validate(string prefix)
        {
            var vr = new Rest.ValidationResponse();
            vr.CheckRequired(prefix + nameof(TenantId), TenantId, false);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId, false);
            if (EmailSubject == null || Validator.IsNullOrEmpty(EmailSubject.Translations))
            {
                EmailSubject = DefaultEmailSubjectTranslations();
            }
            if (EmailBody == null || Validator.IsNullOrEmpty(EmailBody.Translations))
            {
                EmailBody = DefaultEmailBodyTranslations();
            }
            if (PostsSubscriptionLabels == null || Validator.IsNullOrEmpty(PostsSubscriptionLabels.Translations))
            {
                PostsSubscriptionLabels = DefaultPostsSubscriptionLabelTranslations();
            }
            return vr;
        }

        /// <summary>
        /// Single English (US) entry used when a site has no subject translations.
        /// </summary>
        public static MultilingualText DefaultEmailSubject()
        {
            return new MultilingualText()
            {
                LanguageId = LanguageIds.EnglishUs,
                Text = "New post received"
            };
        }

        public static MultilingualText DefaultEmailBody()
        {
            return new MultilingualText()
            {
                LanguageId = LanguageIds.EnglishUs,
                Text = "<html><body><a href='{{ZenlatroUrl}}'>{{Activity.Object.Name}}</a></body></html>"
            };
        }

        /// <summary>
        /// Each call builds new objects, so a caller can change the result without touching
        /// defaults handed to other instances.
        /// </summary>
        public static TextTranslations DefaultEmailBodyTranslations()
        {
            return new TextTranslations()
            {
                Translations = new Dictionary<int, MultilingualText>()
                {
                    { LanguageIds.EnglishUs, DefaultEmailBody() },
                }
            };
        }

        public static TextTranslations DefaultEmailSubjectTranslations()
        {
            return new TextTranslations()
            {
                Translations = new Dictionary<int, MultilingualText>()
                {
                    { LanguageIds.EnglishUs, DefaultEmailSubject() },
                }
            };
        }

        public static MultilingualText DefaultPostsSubscriptionLabel()
        {
            return new MultilingualText()
            {
                LanguageId = LanguageIds.EnglishUs,
                Text = DefaultGroupEventSubscriptionName
            };
        }

        public static TextTranslations DefaultPostsSubscriptionLabelTranslations()
        {
            return new TextTranslations()
            {
                Translations = new Dictionary<int, MultilingualText>()
                {
                    { LanguageIds.EnglishUs, DefaultPostsSubscriptionLabel() }
                }
            };
        }

        /// <summary>
        /// Copies the template, the email texts, the timestamp and the labels by reference.
        /// TenantId, SiteId and AllowEmail keep their current values. A null newPrefs throws
        /// NullReferenceException.
        /// </summary>
        public void Update(ActivityStreamPreferences newPrefs)
        {
            StreamActivityUrlTemplate = newPrefs.StreamActivityUrlTemplate;
            EmailSubject = newPrefs.EmailSubject;
            EmailBody = newPrefs.EmailBody;
            LastModified = newPrefs.LastModified;
            PostsSubscriptionLabels = newPrefs.PostsSubscriptionLabels;
        }

        /// <summary>
        /// The labels are shared by reference with this object rather than copied. TranslateLabel
        /// is called with languageId and with English (US) as its second language argument.
        /// </summary>
        public EventSubscription BuildPostsSubscription(int languageId)
        {
            var result = new EventSubscription()
            {
                Id = DefaultGroupEventSubscriptionId,
                Name = DefaultGroupEventSubscriptionName,
                IsRequired = true,
                MonitoredResource = new MonitoredResource(MonitoredResourceType.UserContent),
                ActivityType = "Note",
                UserFilter = new UserSubscriptionFilter(),
                Labels = PostsSubscriptionLabels,
            };
            result.TranslateLabel(languageId, LanguageIds.EnglishUs);
            return result;
        }

        public EventSubscriptionBase BuildPostsSubscriptionBase(int languageId)
        {
            return EventSubscriptionBase.Copy(BuildPostsSubscription(languageId), "");
        }

        /// <summary>
        /// A template that Validator.IsNullOrEmpty rejects gives "". A null activity gives the
        /// template back untouched. Otherwise the URL, content and name tokens are replaced in
        /// turn; null content becomes "". For example, "&lt;a
        /// href='{{ZenlatroUrl}}'&gt;{{Activity.Object.Name}}&lt;/a&gt;" with URL "u" and name "n"
        /// gives "&lt;a href='u'&gt;n&lt;/a&gt;".
        /// </summary>
        private string ReplaceTokens(string template, UserStreamActivity usa)
        {
            if (Validator.IsNullOrEmpty(template, false)) return "";

            // Return template when preferences are not consumable
            if (usa == null)
            {
                return template;
            }

            return template
            .Replace(EmailTokenZenlatroUrl, usa.ZenlatroUrl)
            .Replace(EmailTokenOContent, usa.Activity.Object.Content ?? "")
            .Replace(EmailTokenOName, usa.Activity.Object.Name);
        }

        /// <summary>
        /// Leaves out the templates and translations, so the log text stays short.
        /// </summary>
        public override string ToString()
        {
            return $"AllowEmail: {AllowEmail}, TenantId: {TenantId}, SiteId: {SiteId}";
        }

        #region IAzureResource implementation

        /// <summary>
        /// Static, so a caller can find a site's document before loading it.
        /// </summary>
        public static string BuildPartitionKey(string siteId)
        {
            return $"{Entity_Type}{siteId}";
        }

        //-- IAzureResource
        public string PartitionKey { get => BuildPartitionKey(SiteId); }
        public string EntityType { get => Entity_Type; }

        //-- ICosmosEntity
        public string id { get => Id; }
        /// <summary>
        /// In Cosmos DB a ttl of -1 means the document never expires.
        /// </summary>
        public long ttl { get => -1; }

        #endregion //IAzureResource implementation
    }
}
