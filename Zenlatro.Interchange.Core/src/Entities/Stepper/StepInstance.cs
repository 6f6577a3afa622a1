/*
 * Tracks one plan step inside one plan instance. The instance id and Step are fixed at
 * construction, completion comes only from CompletedAudit being set, and the kind and timing flags
 * are worked out from the Step and the local clock on each read.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Enums.Stepper;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	/// <summary>
	/// A step instance holds the details on how an instance completed a Step 
	/// </summary>
	public class StepInstance
	{
		
		public StepInstance(string instanceId, Step step)
		{
			InstanceId = instanceId;
			Step = step;
		}

		public string InstanceId { get; }
		public Step Step { get; }

		public DateTime? CanStartOn { get; set; }
		public DateTime? MustEndBy { get; set; }
		public PunchClockEntry CompletedAudit { get; set; }
		public bool IsCompleted => CompletedAudit != null;

		/// <summary>
		/// A null Step makes all three kind flags false.
		/// </summary>
		public bool IsGroup => Step != null && StepType.Group == Step.StepType;

		public bool IsSubGroup => Step != null && StepType.SubGroup == Step.StepType;

		public bool IsTask => Step != null && Step.StepType == StepType.Task;
		/// <summary>
		/// Past due only when a deadline exists, the step is not done, and the deadline is strictly
		/// before now.
		/// </summary>
		public bool IsPastDue => MustEndBy.HasValue && !IsCompleted && DateTime.Compare(MustEndBy.Value, DateTime.Now) < 0;
		/// <summary>
		/// No start date means the step can start at once; a completed step never reports
		/// startable.
		/// </summary>
		public bool CanStartNow => !IsCompleted && (!CanStartOn.HasValue || DateTime.Compare(CanStartOn.Value, DateTime.Now) <= 0);

        public void Translate(Language language)
        {
			if (language == null || language.LanguageId <= 0)
				return;
			if (Step != null)
				Step.Translate(language);
		}
    }
}
