using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Interchange.Core.Enums.Stepper;
using Newtonsoft.Json;

namespace Zenlatro.Interchange.Core.Entities.Stepper
{
	/// <summary>
	/// A PlanInstance allows a subject to work through the steps of a plan.
	/// </summary>
	public class PlanInstance : IIdName, IValidatable
	{
		public IList<StepInstance> StepInstances { get; private set; } = new List<StepInstance>();

		public PlanInstance() { }
		[JsonConstructor]
		public PlanInstance(PlanMetadata planMetadata, IdName subject, string id)
		{
			PlanMetadata = planMetadata;
			Subject = subject;
			Id = id;
		}

		public PlanMetadata PlanMetadata { get; private set; }
		public IdName Subject { get; private set; }
		public PunchClockEntry CreatedAudit { get; set; }
		public PunchClockEntry ClosedAudit { get; set; }

		#region closed status related fields and methods
		/// <summary>
		/// True if instance was deliberated closed without completing all the steps.
		/// </summary>
		public bool IsCanceled { get; set; }
		/// <summary>
		/// True if the instance completed all the necessary steps
		/// </summary>
		public bool IsCompleted { get; set; }
		/// <summary>
		/// True if there's nothing left to do on the instance.
		/// </summary>
		public bool IsClosed => IsCanceled || IsCompleted;

		/// <summary>
		/// True if the plan is requiring the steps to be followed in order.
		/// </summary>
		public bool IsOrdered => PlanType.OrderedSteps == PlanMetadata.PlanType;

		/// <summary>
		/// The first task step that has not been completed yet.
		/// </summary>
		/// <returns>The next Step the subject needs to work on or null if instance is closed</returns>
		public StepInstance ActiveStep
		{
			get
			{
				if (IsClosed)
					return null;
				// Assumes StepInstances is a List; Create always makes one, but any other IList
				// causes an InvalidCastException.
				return ((List<StepInstance>)StepInstances).Find(si => si.IsTask && !si.IsCompleted);
			}
		}

		/// <summary>
		/// Get the plans expiration instance for an open instance or a closed instance
		/// </summary>
		public DateTime? Expires
		{
			get
			{
				// Returns null when the relevant expiry day count is 0 or the matching audit entry
				// is missing.
				DateTime? result = null;
				uint days;
				if (IsClosed)
				{
					if ((days = PlanMetadata?.InstanceExpiration?.ClosedExpiresDays ?? 0) > 0)
						result = ClosedAudit?.Time.AddDays(days);
				}
				else
				{
					if ((days = PlanMetadata?.InstanceExpiration?.OpenExpiresDays ?? 0) > 0)
						result = CreatedAudit?.Time.AddDays(days);
				}

				return result;
			}
		}
		#endregion
		public ushort PctCompleted { get; set; }

		#region IIdName
		public string Id { get; private set; }

		/// <summary>
		/// Name of the plan followed by the subject name.
		/// </summary>
		public string Name => PlanMetadata == null ? "Unknown" : PlanMetadata.Name + " for " + Subject?.Name;
		#endregion

		public ValidationResponse Validate(string prefix)
		{
			var vr = new ValidationResponse();
			vr.CheckRequired(prefix + "Plan", PlanMetadata);
			vr.CheckValid(prefix + "Plan", PlanMetadata);
			vr.CheckRequired(prefix + "Subject", Subject);

			return vr;
		}

		/// <summary>
		/// Copies the plan's steps; deadlines are counted from the current local time. For example,
		/// a DelayedStartDays of 3 gives midnight three days from today, while DueInDays keeps the
		/// time of day.
		/// </summary>
		public void Create(IdName user, IdName subject, string id, Plan plan, Language language)
		{
			Id = id;
			PlanMetadata = plan.Metadata;
			Subject = subject;
			CreatedAudit = new PunchClockEntry(user);
			StepInstances = new List<StepInstance>(plan.Steps.Count);
			foreach (var s in plan.Steps)
			{
				// copy steps to instance
				var si = new StepInstance(id, s);
				StepInstances.Add(si);
				if (s.DelayedStartDays > 0)
					si.CanStartOn = DateTime.Now.AddDays(s.DelayedStartDays).Date;
				if (s.DueInDays > 0)
					si.MustEndBy = DateTime.Now.AddDays(s.DueInDays);
			}

			IsCompleted = false;
			IsCanceled = false;
			// Translating after the copy changes the shared metadata and step names in place.
			Translate(language);
		}

		public void Translate(Language language)
		{
			if (language == null || language.LanguageId <= 0)
				return;
			var langId = language.LanguageId;
			if (PlanMetadata != null)
			{
				// The instance already shows the default language.
				if (langId == PlanMetadata.DefaultLanguageId)
					return;
				PlanMetadata.Translate(language);
				if (!Validator.IsNullOrEmpty(StepInstances))
					foreach (var si in StepInstances)
						si.Translate(language);
			}
		}

		/// <summary>
		/// Finds the step instance of the given step.
		/// </summary>
		/// <param name="stepId"></param>
		/// <returns>The StepInstance whose Id matches the provided stepId or null if not found</returns>
		public StepInstance FindStep(string stepId)
		{
			if (Validator.IsNullOrEmpty(stepId) || Validator.IsNullOrEmpty(StepInstances))
				return null;

			return ((List<StepInstance>)StepInstances).Find(si => stepId == si.Step.Id);
		}

		/// <summary>
		/// If the subject does not have the workflow completed or canceled, mark this instance as canceled; an event an action that orchestrates what to do during cancel can then be triggered after.
		/// Upon cancel, the value of this object's IsClosed is true, IsCanceled is true, IsCompleted is false
		/// </summary>
		/// <param name="user"></param>
		/// <returns>Error classification and conditions that apply</returns>
		public ValidationResponse Cancel(IdName user)
		{
			var vr = new ValidationResponse();
			var prefix = "";
			vr.CheckRequired(prefix + "user", user);
			vr.CheckValid(prefix + "user", user);

			// Throws ApiException instead of adding a validation message when the user is not the
			// subject.
			AssertUserAuthorized(user, null, "cancel the plan instance");
			vr.CheckIsFalse(IsClosed, ToString(), "The plan has already been closed.", ValidationStatus.InvalidState);

			if (!vr.IsError())
			{
				IsCanceled = true;
				ClosedAudit = new PunchClockEntry(user);
			}

			return vr;
		}

		/// <summary>
		/// If the plan workflow is completed, mark this plan as completed; an event an action that orchestrates what to do during plan close can then be triggered after.
		/// </summary>
		/// <param name="user"></param>
		/// <param name="stepId"></param>
		/// <returns></returns>
		public ValidationResponse CompleteStep(IdName user, string stepId)
		{
			var vr = new ValidationResponse();
			var prefix = "";
			vr.CheckRequired(prefix + "user", user);
			vr.CheckValid(prefix + "user", user);
			vr.CheckRequired(prefix + "stepId", stepId);

			// Throws if PlanMetadata is null, since the plan name is read even when the step is
			// missing.
			vr.CheckIsFalse(IsClosed, ToString(), "The plan has already been closed; you can not continue working steps.", ValidationStatus.InvalidState);
			var step = FindStep(stepId);
			vr.CheckIsTrue(step != null, prefix + "step", "The provided stepId " + stepId + " is not part of the " + PlanMetadata.Name + " plan");

			// Authorization is checked before the null-step return, so an unauthorized caller
			// always gets the exception.
			AssertUserAuthorized(user, step, "complete step");
			if (step == null)
				return vr;
			vr.CheckIsFalse(step.IsCompleted, prefix + "step", "Step '" + step.Step?.Name + "' has already been completed.");
			vr.CheckIsTrue(step.IsTask, prefix + "step", "Step '" + step.Step?.Name + "' is a group label and cannot be completed directly.");
			if (PlanType.OrderedSteps == PlanMetadata.PlanType) // find if step completed is the active step
				vr.CheckIsTrue(ReferenceEquals(step, ActiveStep), prefix + "step", "You must complete the steps in order; complete the '" + step.Step?.Name + "' step first.");

			if (!vr.IsError())
			{
				step.CompletedAudit = new PunchClockEntry(user);

				// Rollup runs before ActiveStep is read, although only task completion affects
				// ActiveStep.
				if (PlanMetadata.GroupingLevel != 0) // grouping enabled
					SetTaskGroupRollup(step);
				// if there are no more active steps, plan is completed
				if (ActiveStep == null)
				{
					IsCompleted = true;
					ClosedAudit = new PunchClockEntry(user);
				}

				// sum the completed pct of tasks
				ushort pctCompleted = 0;
                foreach (var si in StepInstances)
				    if (si.IsCompleted && si.IsTask)
					    pctCompleted += si.Step.PctCompleted;

                PctCompleted = pctCompleted;
			}

			return vr;
		}

		public override string ToString()
		{
			var result = "";
			if (Subject != null)
			{
				result = Subject.ToString();
			}
			if (PlanMetadata != null)
			{
				result += " " + PlanMetadata.Name + ": " + (ActiveStep == null ? "" : ActiveStep.ToString());
			}

			return result;
		}

		private void AssertUserAuthorized(IdName user, StepInstance step,
			string action)
		{
			// Only the subject may act, compared by Id ignoring case; with no subject, anyone may.
			if (Subject != null && (user == null || !Subject.Id.Equals(user.Id, StringComparison.OrdinalIgnoreCase)))
				throw new ApiException(ValidationResponse.Unauthorized("You are not authorized to " + action));
		}

		/// <summary>
		/// Finds the potential group or sub group for this task step. Increment the sub group step's percentCompleted with the task's.
		/// Then see if all group's steps are completed and mark the group as completed.
		/// </summary>
		/// <param name="completedTask">A task step instance that was completed in the instance; must not be null</param>
		private void SetTaskGroupRollup(StepInstance completedTask)
		{
			StepInstance group = null,
				subGroup = null;
			var allSubGroupStepsCompleted = true;
			var allGroupStepsCompleted = true;
			var foundTask = false;
			var foundSubGroup = false;
			foreach (var si in StepInstances)
			{
				if (si.IsGroup)
				{
					if (group != null && foundTask)
					{
						// current group has been completed, and it was after the task was found and we've crossed at the next group marker - we're done
						if (allGroupStepsCompleted)
							group.CompletedAudit = completedTask.CompletedAudit;
						if (allSubGroupStepsCompleted && subGroup != null)
							subGroup.CompletedAudit = completedTask.CompletedAudit;
						foundTask = false;
						foundSubGroup = false;
						break; // not interested in anything after the second group next is all we wanted
					}

					group = si;
					subGroup = null;
					foundTask = false;
					foundSubGroup = false;
					allGroupStepsCompleted = true;
					allSubGroupStepsCompleted = true;
				}
				else if (si.IsSubGroup)
				{
					// wrap up the previous sub group before moving on to the current one
					if (subGroup != null && foundSubGroup && allSubGroupStepsCompleted)
						subGroup.CompletedAudit = completedTask.CompletedAudit;

					subGroup = si;
					foundSubGroup = false;
					allSubGroupStepsCompleted = true;
				}
				else if (si.IsTask)
				{
					// Only the completed task's percentage is added, so each completion is counted
					// once; the task's audit must already be set by the caller.
					if (ReferenceEquals(si, completedTask))
					{
						foundTask = true;
						foundSubGroup = true;
						// record the pct complete of the task to its groups
						if (subGroup != null)
							subGroup.Step.PctCompleted += si.Step.PctCompleted;
						if (group != null)
							group.Step.PctCompleted += si.Step.PctCompleted;
					}

					allSubGroupStepsCompleted = allSubGroupStepsCompleted && si.IsCompleted;
					allGroupStepsCompleted = allGroupStepsCompleted && si.IsCompleted;
				}
			}

			// Handles a sub-group that is still open when the list ends or when the loop breaks.
			if (subGroup != null && foundSubGroup && allSubGroupStepsCompleted)
				subGroup.CompletedAudit = completedTask.CompletedAudit;

			if (group != null && foundTask && allGroupStepsCompleted)
				group.CompletedAudit = completedTask.CompletedAudit;
		}
	}
}
