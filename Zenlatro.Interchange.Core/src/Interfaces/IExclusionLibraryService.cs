/*
 * Declares storage for per-site exclusions: synchronous add, update and lookup by site id, plus
 * asynchronous fetches of the whole Exclusion set and of the default SiteExclusion.
 */
using Zenlatro.Interchange.Core.Entities;
using System.Threading.Tasks;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IExclusionLibraryService : IBaseService
    {
        void Add(SiteExclusion exclusion);
        void Update(SiteExclusion exclusion);
        Task<Exclusion> GetAllExclusion();
        SiteExclusion Get(string siteId);
        Task<SiteExclusion> GetDefaultExclusions();
    }
}
