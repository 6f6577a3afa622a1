/*
 * Presents one task of a running process instance to a user. UserTaskInstanceBase fills the shared
 * fields, and this class adds the actions, the automated task id, the widget id and one message
 * chosen by the task's state. The two constructors differ only in where the actions come from:
 * built here from the instance's property values, or supplied ready-made by the caller for a
 * ProcessInstanceBase.
 */
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess
{
	/// <summary>
	/// An Instantiation of a UserTask originating from ProcessTask. Identical to ProcessTask but with added Status, startDate, and completedDate
	/// </summary>
	public class UserTaskInstance : UserTaskInstanceBase
	{
		public UserTaskInstance()
		{
		}

		public UserTaskInstance(ProcessInstance pi, ProcessTaskInstance task, TeamProcessConfiguration config, int langId, int fallbackLangId, bool includeMessageTranslations = false)
			: base(pi, task, config, langId, fallbackLangId)
		{
			// pi.Extra must be non-null here; the other constructor reads no Extra because it
			// takes ready-made actions.
			Actions = new UserTaskActions(task, pi.Extra.PropertyValues, langId, fallbackLangId);
			AutomatedTaskId = task.AutomatedTaskId;
			if (task.Contents != null) {
				WidgetInstanceId = task.Contents.WidgetInstance?.Id;
				// IsOpen comes from the base: an open task shows its working message and any other
				// task its completed message, translated to langId with fallbackLangId.
				Message = IsOpen ? task.Contents.WorkingMessage?.GetTranslatedText(langId, fallbackLangId) : task.Contents.CompletedMessage?.GetTranslatedText(langId, fallbackLangId);
                // When requested, the untranslated TextTranslations of the same message is also
                // kept; by default MessageTranslations stays null.
                if(includeMessageTranslations) {
					MessageTranslations = IsOpen ? task.Contents.WorkingMessage : task.Contents.CompletedMessage;
                }
			}
		}

		public UserTaskInstance(ProcessInstanceBase pi, ProcessTaskInstance task, UserTaskActions taskActions, TeamProcessConfiguration config, int langId, int fallbackLangId, bool includeMessageTranslations = false)
			: base(pi, task, config, langId, fallbackLangId)
		{
			Actions = taskActions;
			AutomatedTaskId = task.AutomatedTaskId;
			if (task.Contents != null) {
				WidgetInstanceId = task.Contents.WidgetInstance?.Id;
				Message = IsOpen ? task.Contents.WorkingMessage?.GetTranslatedText(langId, fallbackLangId) : task.Contents.CompletedMessage?.GetTranslatedText(langId, fallbackLangId);
				if(includeMessageTranslations) {
					MessageTranslations = IsOpen ? task.Contents.WorkingMessage : task.Contents.CompletedMessage;
				}
			}
		}

		public string Message { get; set; }
		public TextTranslations MessageTranslations { get; set; }
		public string WidgetInstanceId { get; set; }
		public UserTaskActions Actions { get; set; }
		public string AutomatedTaskId { get; set; }
	}

}
