/*
 * A plan pairs its PlanMetadata with an ordered list of Steps and checks that the list forms a
 * valid outline for the metadata's GroupingLevel. Validate runs the metadata check first, then
 * SetKnownSteps walks the steps in list order: it validates each step, rejects duplicate names and
 * reused widget instance ids, checks where tasks, groups and sub-groups sit, and sums task
 * percentages. Validation also changes data, because group and sub-group steps get their
 * percentage, delays and content reset. Translate rewrites metadata and step names in place for a
 * non-default language.
 */
using System.Collections.Generic;
using System.Linq;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Interchange.Core.Enums.Stepper;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	/// <summary>
	/// A Plan captures the relationship of Steps that are followed and/or completed by a subject (Id) during an Instance of the plan
	/// </summary>
	public class Plan : IIdName, IValidatable
	{
		private IList<Step> _steps = new List<Step>();

		public Plan() { }
		/// <summary>
		/// Metadata has no setter, so this constructor is the only way to set it; the parameterless
		/// constructor leaves it null, and Validate and Sanitize would then throw.
		/// </summary>
		[JsonConstructor]
		public Plan(PlanMetadata metadata, IList<Step> steps)
		{
			Metadata = metadata;
			Steps = steps;
		}
		public PlanMetadata Metadata { get; }
		public IList<Step> Steps
		{
			// Setting null is allowed, because the getter swaps in a new empty list, so readers
			// never see null.
			get => _steps ?? (_steps = new List<Step>());
			set => _steps = value;
		}
		#region IIdName methods
		public string Id => Metadata?.Id;

		public string Name => Metadata?.Name;
		#endregion
		
		public ValidationResponse Validate(string prefix)
		{
			var vr = Metadata.Validate(prefix);

			SetKnownSteps(prefix, vr);

			return vr;
		}

		public Step GetStep(string stepId)
		{
			if (Validator.IsNullOrEmpty(Steps))
				return null;

			return Steps.Where(s => s.Id == stepId).FirstOrDefault();
		}
		public void Sanitize()
		{
			Metadata.InstanceStatistics = null;
			Metadata.LastModified = null;
		}
		public void Translate(Language language)
		{
			if (Metadata == null || language == null)
				return;
			if (language.LanguageId == Metadata.DefaultLanguageId)
				return;
			Metadata.Translate(language);
			if (!Validator.IsNullOrEmpty(Steps))
				foreach (var step in Steps)
					step.Translate(language);
		}
		private void SetKnownSteps(string prefix, ValidationResponse vr)
		{
			if (Validator.IsNullOrEmpty(Steps))
			{
				vr.AddMessage("Steps", "at least one step must be provided");
				return;
			}

			// Names compare trimmed and upper-cased, so ' Intro' and 'INTRO' clash; all blank
			// names map to the empty string and also clash.
			var stepNames = new HashSet<string>();
			var stepContentIds = new HashSet<string>();

			uint pctCompleted = 0;
			var levels = Metadata.GroupingLevel;
			Step group = null;
			Step subGroup = null;
			// Published plans report structure problems as user errors and drafts report them only
			// as warnings; the duplicate checks use AddMessage's default status.
			var adviceLevel = Metadata.IsPublished ? ValidationStatus.UserError : ValidationStatus.Warning;

			foreach (var step in Steps)
			{
				vr.AddValidationResult(step.Validate(prefix));

				#region check for dupe names
				var stepName = string.IsNullOrWhiteSpace(step.Name) ? "" : step.Name.Trim().ToUpper();
				if (stepNames.Contains(stepName))
					vr.AddMessage("Step.Name",
						"step names must be unique and more than 1 step uses the name " + step.Name);
				else
					stepNames.Add(stepName);
				#endregion
				switch (step.StepType)
				{
					case StepType.Task:
						if (step.Content != null && !Validator.IsNullOrEmpty(step.Content.WidgetInstanceId))
						{
							var contentId = step.Content.WidgetInstanceId;
							if (stepContentIds.Contains(contentId))
								vr.AddMessage("Step.Content.WidgetInstanceId",
									"You cannot use the same Widget Instance Id (" + contentId +
									") for more than 1 step");
							else
								stepContentIds.Add(contentId);
						}

						pctCompleted += step.PctCompleted;

						// subGroup holds the previous step of any kind, so at level 2 a task must
						// follow a sub-group or another task: Group, SubGroup, Task passes, while
						// Group, Task or a leading Task is flagged.
						if (levels == 2 && (subGroup == null || StepType.Group == subGroup.StepType))
							vr.AddMessage("Step.StepType", "step " + step.Name + " must be placed under a sub-group", adviceLevel);
						else if (levels == 1 && group == null)
							vr.AddMessage("Step.StepType", "step " + step.Name + " must be placed under a group", adviceLevel);

						break;
					case StepType.Group:
						if (levels == 0)
							vr.AddMessage("Step.StepType", "(" + step.Name + ") - this plan does not support grouping; use only task steps or change the plan grouping level", adviceLevel);
						group = step;
						step.PctCompleted = 0;
						step.DelayedStartDays = 0;
						step.DueInDays = 0;
						step.Content = null;
						break;
					case StepType.SubGroup:
						if (levels != 2)
							vr.AddMessage("Step.StepType", "(" + step.Name + ") - this plan does not support sub groups. If desired, change the plan grouping level", adviceLevel);
						if (levels == 2 && group == null)
							vr.AddMessage("Step.StepType", "(" + step.Name + ") - a sub-group must be preceded by a group", adviceLevel);
						step.PctCompleted = 0;
						step.DelayedStartDays = 0;
						step.DueInDays = 0;
						step.Content = null;
						break;
				}

				subGroup = step;
			}

			// Each step's PctCompleted is capped at 100 by its setter, but this sum is not: tasks
			// at 60 and 50 total 110 and are flagged.
			if (pctCompleted > 100)
				vr.AddMessage("PctCompleted", "the sum of all the steps' PctCompleted must be <= 100", adviceLevel);
		}

		private bool IsSupportedStepType(StepType type)
		{
			return (byte)type <= Metadata.GroupingLevel;
		}
	}
}
