/*
 * Builds the read-only data a client needs to start a process: the first task's details translated
 * to the requested language, that task's actions, the task count, and which of three reports the
 * given user may run. Every value is computed once in the constructor.
 */
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.TeamProcess
{
	/// <summary>
	/// Provides what the API needs to start a User Task.
	/// </summary>
	public class StartUserTask
	{
		public StartUserTask()
		{
		}

		public StartUserTask(Process process, int langId, int fallbackLangId, UserId user)
		{
			// Tasks[0] is read without a check, so the process must have at least one task.
			var firstTask = process.Tasks[0];
			ProcessId = process.Metadata.Id;
			TaskId = firstTask.Id;
			Name = process.Metadata.MultilingualName.GetTranslatedText(langId, fallbackLangId, firstTask.Id);
			RoleId = firstTask.RoleId;
			// Contents is optional; without it the working message, widget instance id and
			// completed message stay null.
			if (firstTask.Contents != null) {
				WorkingMessage = firstTask.Contents.WorkingMessage?.GetTranslatedText(langId, fallbackLangId);
				WidgetInstanceId = firstTask.Contents.WidgetInstance?.Id;
				CompletedMessage = firstTask.Contents.CompletedMessage?.GetTranslatedText(langId, fallbackLangId);
			}
			Actions = new StartUserTaskActions(firstTask, process.Metadata.Properties, langId, fallbackLangId);
			TaskCount = process.Tasks.Count;
			// Report rule, same for all three: None blocks everyone, owner included; UserAccess
			// lets any user run it; any other value allows only an owner.
			var isOwner = process.Metadata.IsOwner(user.Id);
			CanRunPropertyReport = (process.Metadata.PropertyReportUsage != ReportUsage.None && ( isOwner || process.Metadata.PropertyReportUsage == ReportUsage.UserAccess));
			CanRunScoreReport = (process.Metadata.ScoreReportUsage != ReportUsage.None && ( isOwner || process.Metadata.ScoreReportUsage == ReportUsage.UserAccess));
			CanRunWorkflowReport = (process.Metadata.WorkflowReportUsage != ReportUsage.None && ( isOwner || process.Metadata.WorkflowReportUsage == ReportUsage.UserAccess));
		}

		public string ProcessId { get; }
		public int TaskCount { get; }
		public bool CanRunPropertyReport { get; }
		public bool CanRunScoreReport { get; }
		public bool CanRunWorkflowReport { get; }
		public string TaskId { get; }
		public string Name { get; }
		public string RoleId { get; }
		public string WorkingMessage { get; }
		public string WidgetInstanceId { get; }
		public string CompletedMessage { get; }
		public StartUserTaskActions Actions { get; }
	}
}
