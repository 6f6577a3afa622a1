/*
 * Resolves a configuration's multilingual instance and task status labels into plain strings for
 * one language, with a fallback language, so the labels can be sent to a user as simple
 * dictionaries.
 */
using System.Collections.Generic;
using Zenlatro.Common.Enums.TeamProcess;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class UserTeamProcessConfiguration
    {
        /// <summary>
        /// Only statuses present in the source dictionaries get a label. Each label is resolved
        /// through the source's own lookup methods.
        /// </summary>
        public UserTeamProcessConfiguration(TeamProcessConfiguration source, int langId, int fallbackLangId)
        {
            InstanceStatusLabels = new Dictionary<ProcessInstanceStatus, string>(source.InstanceStatusLabels.Count);
            foreach (KeyValuePair<ProcessInstanceStatus, TextTranslations> kvp in source.InstanceStatusLabels)
            {
                InstanceStatusLabels[kvp.Key] = source.GetInstanceStatusLabel(kvp.Key, langId, fallbackLangId);
            }
            TaskStatusLabels = new Dictionary<ProcessTaskStatus, string>(source.TaskStatusLabels.Count);
            foreach (KeyValuePair<ProcessTaskStatus, TextTranslations> kvp in source.TaskStatusLabels)
            {
                TaskStatusLabels[kvp.Key] = source.GetTaskStatusLabel(kvp.Key, langId, fallbackLangId);
            }
        }

        public Dictionary<ProcessInstanceStatus, string> InstanceStatusLabels { get; set; }

        public Dictionary<ProcessTaskStatus, string> TaskStatusLabels { get; set; }
    }
}
