using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// Defines data need to display a single TeamProcess page
    /// </summary>
    public class UserUiInstanceData
    {
        /// <summary>
        /// Details about the current user
        /// </summary>
        public User? CurrentUser { get; set; }

        /// <summary>
        /// Config item from the configuration management microservice
        /// Populated for admins for editing after a new instance
        /// </summary>
        public UserTeamProcessConfiguration? Config { get; set; }

        /// <summary>
        /// List of Process Roles available to the current user because they do or don't
        /// satisfy the needed authorization codes for the role id
        /// </summary>
        public List<IdNameOther>? UserRoles { get; set; }

        /// <summary>
        /// Process definitions the user is authorized to view --
        /// (not necessarily all processes defeind in the whole system)
        /// </summary>
        public List<UserProcessMetadata>? Processes { get; set; }

        /// <summary>
        /// Instance header details
        /// </summary>
        public UserProcessInstanceBase? Instance { get; set; }

        /// <summary>
        /// List of all tasks for the current user for a process instance instance.
        /// It'll have authorized tasks (whether assigned to user or to user's auth roles) as well as other tasks.
        /// You can have authorized tasks of any status, because once work starts on the task its assignee may not align with the
        /// criteria to authorize the task.
        /// </summary>
        public List<UserTaskInstanceBase>? InstanceTasks { get; set; }

        /// <summary>
        /// If user wants to perform one of these tasks after a workflow opens it will be sent to them 
        /// as the 1st task tile in file/view/dashboard
        /// if user wants to query this task directly for details - show similar screen just without instance details and tasks
        /// </summary>
        public UserTaskInstance? Task { get; set; }
    }
}
