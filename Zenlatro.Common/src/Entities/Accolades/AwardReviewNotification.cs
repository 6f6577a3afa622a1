/*
 * Holds the settings for notifying award reviewers: a multilingual message template, a link URL
 * and the places the notification is shown. BuildNotification turns the template into a
 * Notification for a given award, replacing the tokens listed in MessageTokens in each
 * translation. It expects Validate to have confirmed the template exists first, since a null
 * template, or a null text inside it, throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.Accolades
{
    public class AwardReviewNotification : IValidatable
    {
        [DataMember, JsonProperty(Order = 1,PropertyName = "DisplayIn")]
        public ISet<string> DisplayIn { get; set; } = new HashSet<string>();

        /// <summary>
        /// The placeholders BuildNotification substitutes; any other text in the template is left
        /// as written.
        /// </summary>
        public static readonly List<string> MessageTokens = new List<string>()
        {
            "{{Award.Name}}",
            "{{Url}}"
        };

        [DataMember]
        public TextTranslations MultilingualMessageTemplate { get; set; }

        [DataMember]
        public string Url { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            // required values
            response.CheckRequiredAndValid(prefix + "MultilingualMessageTemplate", MultilingualMessageTemplate);
            NotificationBase.ValidateDisplayIn(response, "DisplayIn", DisplayIn);
            return response;
        }

        public Notification BuildNotification(string tenantId, string siteId, Award award, ActivityActor sender)
        {
            TextTranslations transTemplate = new TextTranslations();
            Notification notification;

            foreach (var kv in MultilingualMessageTemplate.Translations)
            {
                MultilingualText mt = kv.Value;
                string msgTemplate = mt.Text;

                // The award name is looked up with the translation's key, Constants.EnUS and
                // "Award", and a null result becomes an empty string. A null Url removes the
                // {{Url}} token because String.Replace treats a null replacement as empty; e.g.
                // "Review {{Award.Name}}: {{Url}}" for an award named Star becomes "Review Star:
                // ".
                string message = msgTemplate.Replace("{{Award.Name}}",
                                                        award.Name.GetTranslatedText(kv.Key, Constants.EnUS, "Award") ?? "")
                                            .Replace("{{Url}}", Url);

                transTemplate.AddTranslation(new MultilingualText() { LanguageId = mt.LanguageId, Text = message });
            }

            // The same TextTranslations object serves as both Message and SingularTitleTemplate.
            // DisplayIn falls back to an empty set when null.
            notification = new Notification()
            {
                CreatedDate = DateTime.UtcNow,
                IsImportant = false,
                Item = new ItemReferenceBase()
                {
                    Id = award.Id,
                    ItemType = "AwardCampaign",
                    Title = award.Name.GetFirstTranslatedText() ?? "Award",
                    Url = Url
                },
                Sender = sender,
                TenantId = tenantId,
                SiteId = siteId,
                Type = NotificationType.Message.Label,
                Message = transTemplate,
                SingularTitleTemplate = transTemplate,
                Url = Url,
                DisplayIn = DisplayIn ?? new HashSet<string>(),
                HideWhenRead = true
            };

            return notification;
        }

    }
}
