using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Core.Interfaces
{
    /// <summary>
    /// Records people-sync metrics for each tenant.
    /// </summary>
    public interface IPeopleSyncMetrics
    {
        /// <summary>
        /// Save Metrics
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="content"></param>
        void SaveRequestUnit(string tenantId, Dictionary<string, object> content);
    }
}
