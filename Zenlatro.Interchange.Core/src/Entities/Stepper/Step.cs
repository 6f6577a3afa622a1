using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Interchange.Core.Enums.Stepper;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	/// <summary>
	/// A step is either a group of steps, sub-group of steps, or task that transcends an action on a plan for the subject of the plan.
	/// </summary>
	public class Step : IdName, IValidatable
	{
		private byte _pctCompleted;

		public string PlanId { get; set; }
		/// <summary>
		/// The percentage that this steps completion will be towards whole plan.
		/// </summary>

		public byte PctCompleted
		{
			get => _pctCompleted;
			// Values above 100 are capped, so 150 becomes 100.
			set => _pctCompleted = Math.Min((byte)100, value);
		}
		/// <summary>
		/// Content that the admin wants the subject to use to work through this step in the instance of the plan.
		/// </summary>

		public StepContent Content { get; set; }

		public ValidationResponse Validate(string prefix)
		{
			var vr = new ValidationResponse();
			vr.CheckRequired(prefix + "Step.Name", Name);

			var prefixName = prefix + "Step(" + Name + ").";
			vr.CheckRequired(prefixName + "StepType", StepType);

			// A due date of 0 means none; otherwise it cannot come before the delayed start, so a
			// start of 5 and a due of 3 fails.
			vr.CheckIsTrue(DueInDays == 0 || DueInDays >= DelayedStartDays, prefixName + "DueInDays", string.Format("can't be less than {0} days (DelayedStartDays)", DelayedStartDays));
			if (StepType == StepType.Task)
			{
				vr.CheckRequired(prefixName + "Content", Content);
				vr.CheckValid(prefixName + "Content", Content);
			}
			else
			{
				// Non-task steps never keep content.
				Content = null;
			}

			return vr;
		}
		/// <summary>
		/// Step type supports Group, subgroup, and task subtypes.
		/// </summary>

		public StepType StepType { get; set; } = StepType.Task;
		/// <summary>
		/// Number of days after the plan instance is created before this step can be started.
		/// </summary>

		public ushort DelayedStartDays { get; set; } = 0;

		/// <summary>
		/// Number of days after the plan instance is created by which this step must be completed.
		/// </summary>

		public ushort DueInDays { get; set; } = 0;

		public Dictionary<int, Translation> NameTranslations { get; set; } = new Dictionary<int, Translation>();

		public void Translate(Language language)
		{
			if (language == null)
				return;
			var langId = language.LanguageId;
			var defaultFallBackId = Translation.FallbackLanguageId(language);
			// Unlike PlanMetadata, this does not skip the default language; it just swaps the name
			// when a matching entry exists.
			if (langId > 0 && !Validator.IsNullOrEmpty(NameTranslations))
			{
				if (NameTranslations.TryGetValue(langId, out var t))
					Name = t.Value;
				else if (defaultFallBackId > 0 && NameTranslations.TryGetValue(defaultFallBackId, out var fb))
					Name = fb.Value;
			}
			if (Content != null)
				Content.Translate(language);
		}
	}

	/// <summary>
	/// The content that the subject will consume while in the instance of this step.
	/// </summary>
	public class StepContent : IValidatable
	{
		/// <summary>
		/// The instance id of a WidgetInstance that will be consumed in this task.
		/// </summary>
		public string WidgetInstanceId { get; set; }

		public Dictionary<int, Translation> DescriptionTranslations { get; set; } = new Dictionary<int, Translation>();

		/// <summary>
		/// Url of the content.
		/// </summary>
		public string Url { get; set; }

		/// <summary>
		/// Write a description of the widget or file that is being observed by the user as part of the onboarding step
		/// </summary>
		public string Description { get; set; }

		/// <summary>
		/// Always succeeds; content has no rules yet.
		/// </summary>
		public ValidationResponse Validate(string prefix)
		{
			return new ValidationResponse();
		}

		public void Translate(Language language)
		{
			if (language == null)
				return;
			var langId = language.LanguageId;
			var defaultFallBackId = Translation.FallbackLanguageId(language);
			if (langId > 0 && !Validator.IsNullOrEmpty(DescriptionTranslations))
			{
				if (DescriptionTranslations.TryGetValue(langId, out Translation t))
					Description = t.Value;
				else if (defaultFallBackId > 0 && DescriptionTranslations.TryGetValue(defaultFallBackId, out Translation fb))
					Description = fb.Value;
			}

		}
	}
}
