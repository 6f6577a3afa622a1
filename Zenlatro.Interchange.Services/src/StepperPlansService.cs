/*
 * Wraps the plan repository's calls in ApiResponse envelopes and adds validation around writes.
 * Reads pass straight through to the repository. Create, update, publish and step updates validate
 * the plan first and throw an ApiException before anything is written if the validation has
 * errors. Update compares the caller's version with the stored one to reject stale edits. Publish
 * and unpublish check the stored state first, so calling either on a plan already in that state
 * writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Stepper;
using Zenlatro.Interchange.Core.Interfaces.Stepper;
using Zenlatro.Logging;
using Microsoft.Azure.Cosmos.Table;

namespace Zenlatro.Interchange.Services
{
    public class StepperPlansService : BaseService, IStepperPlansService
    {
        public async Task<ApiResponse<PlanMetadata>> FindByIdAsync(string planId, Language language)
        {
            TraceEvents.Log.Debug($"StepperPlansService.FindByIdAsync: planId = {planId}; languageId = {language?.LanguageId ?? 0}");

            var response = new ApiResponse<PlanMetadata>();

            var plan = await StepperPlansRepository.FindByIdAsync(planId, language);

            return response.SetReturn(plan);
        }

        public async Task<ApiResponse<Page<PlanMetadata>>> ListAsync(PlansFilter filter, Language language)
        {
            TraceEvents.Log.Debug($"StepperPlansService.ListAsync: filter = {filter}; languageId = {language?.LanguageId ?? 0}");

            var response = new ApiResponse<Page<PlanMetadata>>();

            var plans = await StepperPlansRepository.ListAsync(filter, language);

            return response.SetReturn(plans);
        }

        public async Task<ApiResponse<PlanMetadata>> CreateAsync(PlanMetadata plan)
        {
            TraceEvents.Log.Debug($"StepperPlansService.CreateAsync: plan = {plan?.Name}");

            Validator.AssertNotNull(nameof(plan), plan);

            var response = new ApiResponse<PlanMetadata>();

            var validation = plan.Validate("");

            if (validation.IsError())
            {
                throw new ApiException(validation);
            }

            // The validation result from the check above becomes the response status and is marked
            // Created only after the repository write returns.
            var newPlan = await StepperPlansRepository.CreateAsync(plan);

            validation.Status = ValidationStatus.Created;

            return response.SetReturn(newPlan, validation);
        }

        public async Task<ApiResponse<PlanMetadata>> UpdateAsync(PlanMetadata plan)
        {
            TraceEvents.Log.Debug($"StepperPlansService.UpdateAsync: plan = {plan?.Name}");

            Validator.AssertNotNull(nameof(plan), plan);

            var response = new ApiResponse<PlanMetadata>();

            // The stored plan and its steps are loaded in the current translation language, not a
            // caller-supplied language, because this method takes none.
            var oldPlan = await StepperPlansRepository.FindStepsByIdAsync(plan.Id, Translation.CurrentLanguage());

            ValidationResponse validation;
            
            // This is an optimistic concurrency check. For example, if the stored version is 3 and
            // the incoming plan carries 2, the call fails as stale before any field validation
            // runs.
            if (oldPlan.Metadata.Version != plan.Version)
            {
                validation = ValidationResponse.StaleData("Plan", "You have stale data; refresh and try again");
            }
            else
            {
                validation = plan.Validate("");
            }

            if (validation.IsError())
            {
                throw new ApiException(validation);
            }

            // This flag is computed before oldPlan.Metadata.Update runs, so the comparison uses
            // the stored grouping level and not the merged one. A plan with no steps never needs
            // re-validation.
            var reValidate = oldPlan.Metadata.GroupingLevel != plan.GroupingLevel && !Validator.IsNullOrEmpty(oldPlan.Steps);

            oldPlan.Metadata.Update(plan);

            if (reValidate)
            {
                // The whole stored plan, steps included, is re-validated against the merged
                // metadata. Its results are appended to the returned response and no exception is
                // raised here.
                validation.AddValidationResult(oldPlan.Validate(""));
            }

            // The incoming plan is sent together with the stored steps, so a metadata update keeps
            // the existing steps.
            var updatedPlan = await StepperPlansRepository.UpdateAsync(plan, oldPlan.Steps);

            return response.SetReturn(updatedPlan, validation);
        }

        public async Task<ApiResponse<PlanMetadata>> PublishAsync(string planId, Language language)
        {
            TraceEvents.Log.Debug($"StepperPlansService.PublishAsync: planId = {planId}; languageId = {language?.LanguageId ?? 0}");

            var plan = await StepperPlansRepository.FindStepsByIdAsync(planId, language);

            var response = new ApiResponse<PlanMetadata>();

            // This default status is returned unchanged when the plan is already published.
            var validation = response.ActionResponse;

            PlanMetadata updatedPlan;
            
            if (!plan.Metadata.IsPublished)
            {
                // The flag is set before Validate, so the rules for a published plan apply. The
                // actual write is done by the repository's PublishAsync, which receives only the
                // id and the language.
                plan.Metadata.IsPublished = true;

                validation = plan.Validate("");

                if (validation.IsError())
                {
                    throw new ApiException(validation);
                }

                updatedPlan = await StepperPlansRepository.PublishAsync(planId, language);
            }
            else
            {
                // For an already-published plan, the stored metadata is returned without a write.
                updatedPlan = plan.Metadata;
            }

            return response.SetReturn(updatedPlan, validation);
        }

        public async Task<ApiResponse<PlanMetadata>> UnpublishAsync(string planId, Language language)
        {
            TraceEvents.Log.Debug($"StepperPlansService.UnpublishAsync: planId = {planId}; languageId = {language?.LanguageId ?? 0}");

            var plan = await StepperPlansRepository.FindByIdAsync(planId, language);

            var response = new ApiResponse<PlanMetadata>();

            // A plan that is not published is returned as fetched, with no repository write.
            if (plan.IsPublished)
            {
                plan = await StepperPlansRepository.UnpublishAsync(planId, language);
            }

            return response.SetReturn(plan);
        }

        public async Task<ApiResponse<string>> DeleteAsync(string planId, bool force)
        {
            TraceEvents.Log.Debug($"StepperPlansService.DeleteAsync: planId = {planId}; force = {force}");

            var response = new ApiResponse<string>();

            var wasDeleted = await StepperPlansRepository.DeleteAsync(planId, force);

            // For id "abc", the message reads "Plan abc was deleted" or "Plan abc was not found".
            return response.SetReturn("Plan " + planId + (wasDeleted ? " was deleted" : " was not found"));
        }

        public async Task<ApiResponse<Plan>> FindStepsByIdAsync(string planId, Language language)
        {
            TraceEvents.Log.Debug($"StepperPlansService.FindStepsByIdAsync: planId = {planId}; languageId = {language?.LanguageId ?? 0}");

            var response = new ApiResponse<Plan>();

            var plan = await StepperPlansRepository.FindStepsByIdAsync(planId, language);

            return response.SetReturn(plan);
        }

        public async Task<ApiResponse<Plan>> UpdateStepsAsync(string planId, ushort version, IList<Step> steps, Language language)
        {
            TraceEvents.Log.Debug($"StepperPlansService.UpdateStepsAsync: planId = {planId}; version = {version}");

            var plan = await StepperPlansRepository.FindStepsByIdAsync(planId, language);

            // The caller's steps replace the stored steps entirely, and the caller's version is
            // copied onto the metadata before validation, so the repository write carries that
            // version.
            plan.Steps = steps;

            plan.Metadata.Version = version;

            var validation = plan.Validate("");

            if (validation.IsError())
            {
                throw new ApiException(validation);
            }

            var updatedPlan = await StepperPlansRepository.UpdateStepsAsync(plan, language);

            return new ApiResponse<Plan>(updatedPlan, validation);
        }

        public async Task RecordInstanceCount(string planId, Interchange.Core.Enums.Stepper.InstanceAction action)
        {
            TraceEvents.Log.Debug($"StepperPlansService.RecordInstanceCount: planId = {planId}; action = {action}");

            await StepperPlansRepository.RecordInstanceCount(planId, action);
        }

        private enum UpdateType : byte
        {
            Insert = 0,
            Update = 1,
            Publish = 2,
            Unpublish = 3,
            Delete = 4,
            UpdateSteps = 5
        }
    }
}
