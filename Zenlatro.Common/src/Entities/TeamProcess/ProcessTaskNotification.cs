/*
 * Builds a user notification for a single task of a process instance, from a multilingual message
 * template. Each translation gets the assignee, instance title, due date, task name, process name,
 * status label and property values substituted. The URL template is chosen by task status, and the
 * task item id is inserted. The role and due date are also attached as extra data.
 */
using Zenlatro.Common.Entities.ActivityStreams;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessTaskNotification : IValidatable
    {
        /// <summary>
        /// BuildNotification also replaces {{Task.DueDate}} and {{Property.&lt;key&gt;}}, which are
        /// not in this list.
        /// </summary>
        public static readonly List<string> MessageTokens = new List<string>
        {
            "{{Instance.Title}}",
            "{{Process.Name}}",
            "{{Task.Assignee.Name}}",
            "{{Task.Name}}",
            "{{Task.Status}}"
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

        public Notification BuildNotification(string tenantId, string siteId, ProcessInstance pi, ProcessTaskInstance task, TeamProcessConfiguration config, ActivityActor sender)
        {
            TextTranslations t = new TextTranslations();
            foreach (KeyValuePair<int, MultilingualText> kvp in MultilingualMessageTemplate.Translations)
            {
                MultilingualText mt = kvp.Value;
                // A task with no assignee or no due date gets an empty string. The due date in the
                // message is always formatted yyyy-MM-dd.
                string msg = mt.Text
                    .Replace("{{Task.Assignee.Name}}", task.Assignee?.Name ?? "")
                    .Replace("{{Instance.Title}}", pi.Title)
                    .Replace("{{Task.DueDate}}", task.ActualDueDate?.ToString("yyyy-MM-dd") ?? "")
                    .Replace("{{Task.Name}}", task.MultilingualName.GetTranslatedText(mt.LanguageId, Constants.EnUS, task.TaskId))
                    .Replace("{{Process.Name}}", pi.MultilingualProcessName.GetTranslatedText(mt.LanguageId, Constants.EnUS, pi.ProcessId))
                    .Replace("{{Task.Status}}", config != null ? config.GetTaskStatusLabel(task.Status, mt.LanguageId, Constants.EnUS) : TeamProcessUtils.TaskStatusLabel(task.Status));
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

            // For example, process "P1", instance "42" and task "T3" give "P1:42:T3".
            string itemId = pi.ProcessId + ":" + pi.Id + ":" + task.TaskId;
            // A completed task links through the instance URL template. Any other status uses the
            // template meant for assignees.
            string piUrl = task.Status == ProcessTaskStatus.Completed ? pi.UrlTemplate : pi.AssigneeNotificationsUrlTemplate;
            // The null-conditional call means that when no template is found, the URL stays null
            // instead of throwing.
            string url = Validator.Nvl(UrlTemplate, Validator.Nvl(piUrl, config?.UrlTemplate))?.Replace("{{id}}", itemId);

            return new Notification
            {
                CreatedDate = DateTime.UtcNow,
                IsImportant = false,
                Item = new ItemReferenceBase
                {
                    Id = itemId,
                    ItemType = "ZenlatroFlowTask",
                    ParentId = pi.ProcessId + ":" + pi.Id,
                    Title = pi.ProcessId + ": " + task.TaskId,
                    Url = url,
                    Source = pi.CurrentSiteIdWebId
                },
                Sender  = sender,
                TenantId = tenantId,
                SiteId = siteId,
                Type = NotificationType.TeamProcessTaskInstance.Label,
                Message = t,
                Url = url,
                DisplayIn = DisplayIn,
                HideWhenRead = true,
                Extend = new Dictionary<string, string>
                {
                    { "RoleId", task.RoleId },
                    { "DueDate", task.ActualDueDate?.ToShortDateString() ?? "" }
                }
            };
        }
    }
}
