/*
 * Declares the service layer over plan instances and returns each result wrapped in ApiResponse.
 * Unlike the repository, creation takes the acting user, a subject and a plan id instead of a
 * built instance. Step completion and cancellation are separate operations that also receive the
 * acting user.
 */
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Interchange.Core.Entities.Stepper;

namespace Zenlatro.Interchange.Core.Interfaces.Stepper
{
    public interface IStepperInstancesService : IBaseService
    {
        Task<ApiResponse<PlanInstance>> FindByIdAsync(string instanceId, Language language);

        Task<ApiResponse<Common.Entities.Rest.Page<PlanInstance>>> ListAsync(InstancesFilter filter, Language language);

        Task<ApiResponse<PlanInstance>> CreateAsync(IdName user, IdName subject, string planId, Language language);

        Task<ApiResponse<PlanInstance>> CompleteStepAsync(IdName user, string instanceId, string stepId, Language language);

        Task<ApiResponse<PlanInstance>> CancelInstanceAsync(IdName user, string instanceId, Language language);

        Task<ApiResponse<string>> DeleteAsync(string id);
    }
}
