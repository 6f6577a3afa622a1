/*
 * Declares per-site landing configuration storage: synchronous add, update and lookup by site id,
 * and an asynchronous fetch of the LandingConfigurations collection.
 */
using System.Threading.Tasks;
using Zenlatro.Interchange.Core.Entities;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ILandingConfigurationService : IBaseService
    {
        void Add(LandingConfiguration landingConfiguration);
        void Update(LandingConfiguration landingConfiguration);
        Task<LandingConfigurations> GetAllLandingConfiguration();
        LandingConfiguration Get(string siteId);
    }
}
