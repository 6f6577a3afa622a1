/*
 * Extends the user task actions for a process's start task with the instance id, title, URL
 * templates and owners for the instance being started.
 */
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class StartUserTaskActions : UserTaskActions
    {
        /// <summary>
        /// Gives the JSON deserializer an empty object to fill, while the other constructor builds
        /// the actions from a task definition.
        /// </summary>
        [JsonConstructor]
        public StartUserTaskActions() { }

        public StartUserTaskActions(ProcessTask task, Dictionary<string, MultilingualCustomProperty> properties, int langId, int fallbackLangId) : base(task, properties, langId, fallbackLangId)
        {

        }

        public string InstanceId { get; set; }

        public string InstanceTitle { get; set; }

        public string UrlTemplate { get; set; }

        public string AssigneeNotificationsUrlTemplate { get; set; }

        public List<string> InstanceOwners { get; set; }
    }
}
