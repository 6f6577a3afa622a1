/*
 * Declares the service layer for plans: metadata lookup, paged listing, create, update, publish
 * and unpublish, deletion with a force flag, and reading or replacing a plan's steps. Results come
 * wrapped in ApiResponse, except RecordInstanceCount, which returns a bare Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Enums.Stepper;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Stepper;

namespace Zenlatro.Interchange.Core.Interfaces.Stepper
{
    public interface IStepperPlansService : IBaseService
    {
        Task<ApiResponse<PlanMetadata>> FindByIdAsync(string planId, Language language);

        Task<ApiResponse<Common.Entities.Rest.Page<PlanMetadata>>> ListAsync(PlansFilter filter, Language language);

        Task<ApiResponse<PlanMetadata>> CreateAsync(PlanMetadata plan);

        Task<ApiResponse<PlanMetadata>> UpdateAsync(PlanMetadata plan);

        Task<ApiResponse<PlanMetadata>> PublishAsync(string planId, Language language);

        Task<ApiResponse<PlanMetadata>> UnpublishAsync(string planId, Language language);

        Task<ApiResponse<string>> DeleteAsync(string planId, bool force);

        Task<ApiResponse<Plan>> FindStepsByIdAsync(string planId, Language language);

        /// <summary>
        /// Steps arrive with the plan id and a version number rather than inside a Plan, unlike the
        /// repository's UpdateStepsAsync.
        /// </summary>
        Task<ApiResponse<Plan>> UpdateStepsAsync(string planId, 
            ushort version, IList<Step> steps, Language language);

        Task RecordInstanceCount(string planId, InstanceAction action);
    }
}
