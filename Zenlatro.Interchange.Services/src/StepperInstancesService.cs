/*
 * Serves plan instances: reading and listing them, creating one from a published plan, cancelling
 * one, completing a step, and deleting one. Each write loads the instance from
 * StepperInstancesRepository, lets the PlanInstance apply the change and report a
 * ValidationResponse, and persists it. Only after that does it ask StepperPlansService to adjust
 * the plan's instance counters. A counter failure is only logged as a warning; the stored change
 * stays in place, so counters can drift from the stored instances.
 */
using System;
using System.Threading.Tasks;

using Zenlatro.Common.Entities.Rest;
using Zenlatro.Logging;

using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Stepper;

using Zenlatro.Interchange.Core.Enums.Stepper;
using Zenlatro.Interchange.Core.Interfaces.Stepper;

namespace Zenlatro.Interchange.Services
{
    public class StepperInstancesService : BaseService, IStepperInstancesService
    {
        public async Task<ApiResponse<PlanInstance>> FindByIdAsync(string instanceId, Language language)
        {
            TraceEvents.Log.Debug($"StepperInstancesService.FindByIdAsync instanceId = {instanceId}; languageId = {Translation.SafeLanguageId(language)}");

            ApiResponse<PlanInstance> response = new();

            // The repository result goes into the response as it is; this method does not check
            // for a missing instance.
            PlanInstance instance = await StepperInstancesRepository.FindByIdAsync(instanceId, language);
            return response.SetReturn(data: instance);
        }

        public async Task<ApiResponse<Page<PlanInstance>>> ListAsync(InstancesFilter filter, Language language)
        {
            TraceEvents.Log.Debug($"StepperInstancesService.ListAsync: filter = {filter}; languageId = {Translation.SafeLanguageId(language)}");

            ApiResponse<Page<PlanInstance>> response = new();

            Page<PlanInstance> instances = await StepperInstancesRepository.ListAsync(filter, language);
            return response.SetReturn(data: instances);
        }

        public async Task<ApiResponse<PlanInstance>> CreateAsync(IdName user, IdName subject, string planId, Language language)
        {
            TraceEvents.Log.Info($"StepperInstancesService.CreateAsync: user = {user}; subject = {subject}; planId = {planId}; languageId = {Translation.SafeLanguageId(language)}");

            // Both identities are checked before any plan lookup, so bad input fails without
            // touching storage.
            Validator.AssertNotNullAndValid("subject", subject);
            Validator.AssertNotNullAndValid("user", user);

            // The plan is loaded with its steps so the instance can be built from it; the next
            // assertion rejects unpublished plans.
            Plan plan = (await StepperPlansService.FindStepsByIdAsync(planId, language)).Data;
            Validator.AssertIsTrue(plan.Metadata.IsPublished, "plan", "is not published; instances can only be created for published plans");

            // The instance id is a fresh GUID string made here, not by the repository.
            string instanceId = Guid.NewGuid().ToString();
            // The loaded plan is sanitized before Create receives it, so the instance is built
            // from the sanitized plan.
            plan.Sanitize();

            PlanInstance instance = new();
            instance.Create(user, subject, instanceId, plan, language);

            // The creation audit is stamped with the creating user after Create has filled the
            // instance.
            instance.CreatedAudit = new PunchClockEntry(user);

            PlanInstance newInstance = await StepperInstancesRepository.CreateAsync(instance, language);
            // The counter is bumped only after the repository create has returned.
            try
            {
                await StepperPlansService.RecordInstanceCount(instance.PlanMetadata.Id, InstanceAction.Create);
            }
            catch
            {
                TraceEvents.Log.Warning($"Plan {instance.PlanMetadata.Id} created count is missing {instance}");
            }

            // The caller gets a new validation marked Created, not a result from Create.
            ValidationResponse validation = new();
            validation.Status = ValidationStatus.Created;

            return new ApiResponse<PlanInstance>(newInstance, validation);
        }

        public async Task<ApiResponse<PlanInstance>> CancelInstanceAsync(IdName user, string instanceId, Language language)
        {
            TraceEvents.Log.Debug($"StepperInstancesService.CancelInstanceAsync: user = {user}; instanceId = {instanceId}; languageId = {Translation.SafeLanguageId(language)}");

            PlanInstance instance = await StepperInstancesRepository.FindByIdAsync(instanceId, language);

            // Cancel checks and changes the loaded instance itself; an error result throws before
            // UpdateAsync, so nothing is stored.
            ValidationResponse vr = instance.Cancel(user);
            if (vr.IsError())
            {
                throw new ApiException(vr);
            }

            PlanInstance updatedInstance = await StepperInstancesRepository.UpdateAsync(instance, language);
            try
            {
                await StepperPlansService.RecordInstanceCount(instance.PlanMetadata.Id, InstanceAction.Cancel);
            }
            catch
            {
                TraceEvents.Log.Warning($"Plan {instance.PlanMetadata.Id} canceled count is missing {instance}");
            }
            // The ValidationResponse from Cancel is returned alongside the stored instance.
            return new ApiResponse<PlanInstance>(updatedInstance, vr);
        }

        public async Task<ApiResponse<PlanInstance>> CompleteStepAsync(IdName user, string instanceId, string stepId, Language language)
        {
            TraceEvents.Log.Debug($"StepperInstancesService.CompleteStepAsync: user = {user}; instanceId = {instanceId}; stepId = {stepId}; languageId = {Translation.SafeLanguageId(language)}");

            PlanInstance instance = await StepperInstancesRepository.FindByIdAsync(instanceId, language);

            // An error from CompleteStep, such as for a step it rejects, aborts before any update
            // is saved.
            ValidationResponse vr = instance.CompleteStep(user, stepId);
            if (vr.IsError())
            {
                throw new ApiException(vr);
            }

            PlanInstance updatedInstance = await StepperInstancesRepository.UpdateAsync(instance, language);
            // The Complete counter moves only when this step left the instance closed; a step that
            // leaves it open changes no counter.
            if (instance.IsClosed)
            {
                try
                {
                    await StepperPlansService.RecordInstanceCount(instance.PlanMetadata.Id, InstanceAction.Complete);
                }
                catch
                {
                    TraceEvents.Log.Warning($"Plan {instance.PlanMetadata.Id} closed count is missing {instance}");
                }
            }

            return new ApiResponse<PlanInstance>(updatedInstance, vr);
        }

        public async Task<ApiResponse<string>> DeleteAsync(string instanceId)
        {
            TraceEvents.Log.Debug($"StepperInstancesService.DeleteAsync: instanceId = {instanceId}");

            Validator.AssertNotEmpty("id", instanceId);

            // The instance is read before deletion, with no language, because its plan id and
            // closed state are needed afterwards.
            PlanInstance instance = await StepperInstancesRepository.FindByIdAsync(instanceId, null);

            bool wasDeleted = await StepperInstancesRepository.DeleteAsync(instanceId);

            // Deleting an open instance counts as a cancellation for its plan; deleting a closed
            // one, or a delete that removed nothing, changes no counter.
            if (wasDeleted && !instance.IsClosed)
            {
                try
                {
                    await StepperPlansService.RecordInstanceCount(instance.PlanMetadata.Id, InstanceAction.Cancel);
                }
                catch
                {
                    TraceEvents.Log.Warning($"Plan {instance.PlanMetadata.Id} canceled count is missing {instance}");
                }
            }

            ApiResponse<string> response = new();
            // For id abc this gives "Plan instance abc was deleted", or "Plan instance abc was not
            // found" when DeleteAsync returned false.
            return response.SetReturn($"Plan instance {instanceId}{(wasDeleted ? " was deleted" : " was not found")}");
        }
    }
}
