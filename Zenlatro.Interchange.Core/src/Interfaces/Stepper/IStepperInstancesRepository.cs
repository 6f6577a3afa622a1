/*
 * Declares async persistence for plan instances: lookup by id, filtered paged listing, create and
 * update, each taking a Language, plus delete by id, which reports its outcome as a bool.
 */
using System.Threading.Tasks;
using Zenlatro.Interchange.Core.Entities.Stepper;

namespace Zenlatro.Interchange.Core.Interfaces.Stepper
{
    public interface IStepperInstancesRepository
    {
        Task<PlanInstance> FindByIdAsync(string instanceId, Entities.Language language);

        Task<Common.Entities.Rest.Page<PlanInstance>> ListAsync(InstancesFilter filter, Entities.Language language);

        Task<PlanInstance> CreateAsync(PlanInstance instance, Entities.Language language);

        Task<PlanInstance> UpdateAsync(PlanInstance instance, Entities.Language language);

        Task<bool> DeleteAsync(string instanceId);
    }
}
