/*
 * Builds a user notification for a process instance from a multilingual message template. For each
 * translation it substitutes the instance title, the process name in that language, and the status
 * label. It also substitutes any {{Property.name}} tokens from the instance's property values. The
 * target URL comes from the first available template, with the instance item id inserted.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessInstanceNotification : IValidatable
    {
        /// <summary>
        /// Only these three tokens are listed here. BuildNotification also replaces
        /// {{Property.&lt;key&gt;}} tokens for every property the instance has.
        /// </summary>
        public static readonly List<string> MessageTokens = new List<string>
        {
            "{{Instance.Title}}",
            "{{Process.Name}}",
            "{{Instance.Status}}"
        };

        public TextTranslations MultilingualMessageTemplate { get; set; }

        public string UrlTemplate { get; set; }

        public ISet<string> DisplayIn { get; set; }

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            vr.CheckRequiredAndValid(prefix + "MultilingualMessageTemplate", MultilingualMessageTemplate);
            NotificationBase.ValidateDisplayIn(vr, "DisplayIn", DisplayIn);
            return vr;
        }

        /// <summary>
        /// Produces one translated message per language in the template, keyed by the same
        /// LanguageId. Language-dependent tokens use that language with en-US as the fallback.
        /// </summary>
        public Notification BuildNotification(string tenantId, string siteId, ProcessInstance pi, TeamProcessConfiguration config, ActivityActor sender)
        {
            TextTranslations t = new TextTranslations();
            foreach (KeyValuePair<int, MultilingualText> kvp in MultilingualMessageTemplate.Translations)
            {
                MultilingualText mt = kvp.Value;
                string msg = mt.Text
                    .Replace("{{Instance.Title}}", pi.Title)
                    .Replace("{{Process.Name}}", pi.MultilingualProcessName.GetTranslatedText(mt.LanguageId, Constants.EnUS, pi.ProcessId))
                    .Replace("{{Instance.Status}}", config != null ? config.GetInstanceStatusLabel(pi.Status, mt.LanguageId, Constants.EnUS) : TeamProcessUtils.InstanceStatusLabel(pi.Status));
                // Property tokens are only scanned when the marker is present. An unknown property
                // key leaves its token in the text unchanged.
                if (msg.Contains("{{Property."))
                {
                    if (pi.Extra.PropertyValues != null)
                    {
                        foreach (string key in pi.Extra.PropertyValues.Keys)
                        {
                            msg = msg.Replace("{{Property." + key + "}}", pi.Extra.PropertyValues[key].Value);
                        }
                    }
                }
                t.AddTranslation(new MultilingualText() { LanguageId = mt.LanguageId, Text = msg });
            }

            // For example, process "P1" with instance "42" gives "P1:42". This is also the
            // ParentId used by task notifications for that instance.
            string itemId = pi.ProcessId + ":" + pi.Id;
            // The URL is taken in order of preference from the notification's own template, then
            // the instance's template, then the configuration's. {{id}} is replaced with the item
            // id.
            string url = Validator.Nvl(UrlTemplate, Validator.Nvl(pi.UrlTemplate, config?.UrlTemplate)).Replace("{{id}}", itemId);

            return new Notification
            {
                CreatedDate = DateTime.UtcNow,
                IsImportant = false,
                Item = new ItemReferenceBase
                {
                    Id = itemId,
                    ItemType = "ZenlatroFlowInstance",
                    ParentId = pi.ProcessId ?? "",
                    Title = pi.Title,
                    Url = url,
                    Source = pi.CurrentSiteIdWebId
                },
                Sender = sender,
                TenantId = tenantId,
                SiteId = siteId,
                Type = NotificationType.TeamProcessInstance.Label,
                Message = t,
                Url = url,
                DisplayIn = DisplayIn,
                HideWhenRead = true
            };
        }
    }
}
