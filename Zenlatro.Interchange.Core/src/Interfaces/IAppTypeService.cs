using Zenlatro.Interchange.Core.Entities;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// Contract for site group lookup; per its summary, reading the groups also creates the
    /// SiteGroups_SC list.
    /// </summary>
    public interface IAppTypeService
    {
        /// <summary>
        /// Creates the SiteGroups_SC list and adds groups
        /// </summary>
        /// <returns></returns>
        List<MappingGroup> GetSiteGroups();
    }
}
