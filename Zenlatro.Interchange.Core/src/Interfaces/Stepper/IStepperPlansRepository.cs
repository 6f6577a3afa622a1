using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Interchange.Core.Enums.Stepper;
using Zenlatro.Interchange.Core.Entities.Stepper;

namespace Zenlatro.Interchange.Core.Interfaces.Stepper
{
    /// <summary>
    /// Plan metadata and plan steps are read and written separately. FindStepsByIdAsync returns the
    /// full Plan.
    /// </summary>
    public interface IStepperPlansRepository
    {
        Task<PlanMetadata> FindByIdAsync(string planId, Entities.Language language);

        Task<Common.Entities.Rest.Page<PlanMetadata>> ListAsync(PlansFilter filter, Entities.Language language);

        Task<PlanMetadata> CreateAsync(PlanMetadata plan);

        /// <summary>
        /// When steps is null, only the metadata is passed for update.
        /// </summary>
        Task<PlanMetadata> UpdateAsync(PlanMetadata plan, IList<Step> steps = null);

        Task<PlanMetadata> PublishAsync(string planId, Entities.Language language);

        Task<PlanMetadata> UnpublishAsync(string planId, Entities.Language language);

        /// <summary>
        /// force is passed through to the store, and the call reports success as a bool.
        /// </summary>
        Task<bool> DeleteAsync(string planId, bool force);

        Task<Plan> FindStepsByIdAsync(string planId, Entities.Language language);

        /// <summary>
        /// Updates steps matching keys to another in the given plan document. Steps not in the list remain un-modified.
        /// </summary>
        /// <param name="plan"></param>
        /// <param name="language"></param>
        /// <returns></returns>
        Task<Plan> UpdateStepsAsync(Plan plan, Entities.Language language);

        /// <summary>
        /// The instance count is recorded for the plan according to the InstanceAction given.
        /// </summary>
        Task RecordInstanceCount(string planId, InstanceAction action);
    }
}
