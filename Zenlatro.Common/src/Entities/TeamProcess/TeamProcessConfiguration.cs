/*
 * Holds optional translated labels for instance and task statuses, plus a URL template. Each label
 * getter uses a configured translation when one exists and otherwise falls back to the built-in
 * label from TeamProcessUtils.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class TeamProcessConfiguration
    {
        public Dictionary<ProcessInstanceStatus, TextTranslations> InstanceStatusLabels { get; set; }
        public Dictionary<ProcessTaskStatus, TextTranslations> TaskStatusLabels { get; set; }

        public string UrlTemplate { get; set; }

        public TeamProcessConfiguration()
        {
            InstanceStatusLabels = new Dictionary<ProcessInstanceStatus, TextTranslations>();
            TaskStatusLabels = new Dictionary<ProcessTaskStatus, TextTranslations>();
            UrlTemplate = "";
        }

        /// <summary>
        /// Shares the source's label dictionaries rather than copying them, so a change made
        /// through either object shows in both.
        /// </summary>
        public TeamProcessConfiguration(TeamProcessConfiguration source)
        {
            InstanceStatusLabels = source.InstanceStatusLabels;
            TaskStatusLabels = source.TaskStatusLabels;
            UrlTemplate = source.UrlTemplate;
        }

        public string GetInstanceStatusLabel(ProcessInstanceStatus status, int langId, int fallbackLangId)
        {
            // A null or empty map, or a status missing from it, falls back to the default label;
            // task labels below follow the same rule.
            if (!Validator.IsNullOrEmpty(InstanceStatusLabels) && InstanceStatusLabels.TryGetValue(status, out TextTranslations tt))
                return tt.GetTranslatedText(langId, fallbackLangId);

            return TeamProcessUtils.InstanceStatusLabel(status);
        }

        public string GetTaskStatusLabel(ProcessTaskStatus status, int langId, int fallbackLangId)
        {
            if (!Validator.IsNullOrEmpty(TaskStatusLabels) && TaskStatusLabels.TryGetValue(status, out TextTranslations tt))
                return tt.GetTranslatedText(langId, fallbackLangId);

            return TeamProcessUtils.TaskStatusLabel(status);
        }
    }
}
