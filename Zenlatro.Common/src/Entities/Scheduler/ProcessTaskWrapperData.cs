using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Scheduler
{
    /// <summary>
    /// Wrapper for ZenlaTro ProcessTask Callback messages
    /// </summary>
    public class ProcessTaskWrapperData
    {
        /// <summary>
        /// Instance Id of the ProcessTask
        /// </summary>
        public string ProcessTaskInstanceId { get; set; }

        /// <summary>
        /// Process Authorization Code per the ProcessTask definition
        /// </summary>
        public string AuthorizationCode { get; set; }

        /// <summary>
        /// Optional property name from the ProcessInstance to store any errors
        /// </summary>
        public string ErrorProperty { get; set; }

        /// <summary>
        /// Flag indicating whether errors are to be stored on the ProcessInstance
        /// </summary>
        public bool ShouldStoreError { get => !string.IsNullOrEmpty(ErrorProperty); }

        /// <summary>
        /// Optional list of caller ProcessInstance properties (Key) mapped to Action properties (Value) used
        /// when starting a new ProcessInstance from the ProcessTask
        /// </summary>
        public Dictionary<string, string> ActionPropertyMapping { get; set; }

        // defining ProcessTaskInstanceId constants
        private const uint ProcessIdIndex = 0;
        /// <summary>
        /// Positions in the colon-separated ProcessTaskInstanceId "processId:instanceId:taskId".
        /// </summary>
        private const uint ProcessInstanceIdIndex = 1;
        private const uint ProcessTaskIdIndex = 2;

        /// <summary>
        /// Attempts to return the current Process ID from the ProcessTaskInstanceId; null returned if it can not be obtained.
        /// <para>
        /// Obtained using parts of the  instance Id in predetermined order, separated by a colon (":") character.
        /// Supported element are:
        /// <code>processId:instanceId:taskId</code> 
        /// </para>
        /// <para>
        /// NOTE: this field is typically used when a ProcessTask is running on another system than the current process
        /// </para>
        /// </summary>
        public string ProcessId() { return GetId(ProcessIdIndex); }

        /// <summary>
        /// Attempts to return the current Process Instance ID from the ProcessTaskInstanceId; null returned if it can not be obtained.
        /// <para>
        /// Obtained using parts of the  instance Id in predetermined order, separated by a colon (":") character.
        /// Supported element are:
        /// <code>processId:instanceId:taskId</code> 
        /// </para>
        /// <para>
        /// NOTE: this field is used when a process task attempts to call back the caller process. The current
        /// ProcessTaskInstanceId represents the current Process context and running ProcessTask details, not
        /// the caller. 
        /// </para>
        /// </summary>
        public string ProcessInstanceId() { return GetId(ProcessInstanceIdIndex); }

        /// <summary>
        /// Attempts to return the current ProcessTask ID from the ProcessTaskInstanceId; null returned if it can not be obtained.
        /// <para>
        /// Obtained using parts of the  instance Id in predetermined order, separated by a colon (":") character.
        /// Supported element are:
        /// <code>processId:instanceId:taskId</code> 
        /// </para>
        /// <para>
        /// NOTE: this field is used when a process task attempts to call back the caller process. The current
        /// ProcessTaskInstanceId represents the current Process context and currently running ProcessTask details, not
        /// the caller. 
        /// </para>
        /// </summary>
        public string ProcessTaskId() { return GetId(ProcessTaskIdIndex); }

        private string GetId(uint idIndex)
        {
            // A null or empty id gives null for every part.
            if (string.IsNullOrEmpty(ProcessTaskInstanceId))
            {
                return null;
            }
            else
            {
                string[] parts = ProcessTaskInstanceId.Split(':');
                // A missing part gives null, not an exception. For example, "p:i" gives a null
                // task id. A part such as "p::t" gives an empty string.
                return idIndex < parts.Length ? parts[idIndex] : null;
            }
        }

        /// <summary>
        /// Builds a process task instance id from the specified ids.
        /// </summary>
        /// 
        /// <param name="processId">Current process id</param>
        /// <param name="instanceId">Current process instance id</param>
        /// <param name="taskId">Current process task id</param>
        /// 
        /// <returns>Process task instance id built from the specified ids.</returns>
        public static string BuildProcessTaskInstanceId(string processId, string instanceId, string taskId)
        {
            // Ids are not escaped. An id containing ':' moves the later parts along when GetId
            // reads them back.
            return processId + ":" + instanceId + ":" + taskId;
        }
    }
}
