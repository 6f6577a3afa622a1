/*
 * Gathers per-environment request-charge metrics for a sync run when the configuration turns
 * collection on. Init must run first. It stores the on/off switch and builds one SyncMetrics per
 * environment, keyed by environment name. The SaveMetrics overloads then finish each storage
 * source for a tenant and pass its charge to that environment's entry.
 */
using Zenlatro.Common.Entities;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Implementation;
using Zenlatro.PeopleSync.Core.Interfaces;
using System.Collections.Generic;

namespace Zenlatro.PeopleSync.Core
{
    public static class CollectMetrics
    {
        /// <summary>
        /// Keyed by environment name. An environment with no tenants gets no entry here, so later
        /// saves for it are dropped.
        /// </summary>
        private static readonly Dictionary<string, SyncMetrics> Metrics = new Dictionary<string, SyncMetrics>();
        private static bool _canCollectMetrics;

        public static void Init(Configuration configuration)
        {
            _canCollectMetrics = configuration.FetchOptions.CollectMetrics;
            if (!_canCollectMetrics)
                return;
            foreach (var env in configuration.Environments)
            {
                if (env.TenantConfigurations != null && env.TenantConfigurations.Count > 0)
                {
                    // Only the first tenant's settings build the request behind the environment's
                    // metrics. Two environments with the same name, or a second Init with
                    // collection on, make Dictionary.Add throw ArgumentException.
                    var syncRequest = Utility.GetSyncRequest(configuration, env.Name, env.TenantConfigurations[0].TenantId, false);
                    Metrics.Add(key: env.Name, new SyncMetrics(syncRequest));
                }
            }
        }
        internal static void SaveMetrics(string environment, string tenantId, BookmarkAdmin bookmark, IPeopleSyncStorage user, IPeopleSyncStorage group, IPeopleSyncStorage userGroup, IPeopleSyncStorage persona)
        {
            if (!_canCollectMetrics)
                return;
            // CompleteProcess runs on each non-null source even when its charge turns out to be
            // zero. The type label tells the environment's metrics which source the charge came
            // from.
            if (bookmark != null) SaveMetrics(environment, tenantId, bookmark.CompleteProcess(tenantId), type: "bookmark");
            if (user != null) SaveMetrics(environment, tenantId, user.CompleteProcess(tenantId), type: "users");
            if (group != null) SaveMetrics(environment, tenantId, group.CompleteProcess(tenantId), type: "groups");
            if (userGroup != null) SaveMetrics(environment, tenantId, userGroup.CompleteProcess(tenantId), type: "usergroups");
            if (persona != null) SaveMetrics(environment, tenantId, persona.CompleteProcess(tenantId), type: "persona");
        }
        internal static void SaveMetrics(string environment, string tenantId, AkMetrics metrics, string type)
        {
            // Zero or negative charges and unknown environments record nothing. For example, a
            // charge of 0 for "users" is ignored.
            if (metrics.RequestCharge > 0 && Metrics.ContainsKey(environment))
                Metrics[environment].SaveRequestUnits(tenantId, metrics.RequestCharge, type);
        }
        internal static void SaveMetrics(string environment, List<string> tenantIds, BookmarkAdmin bookmark, IPeopleSyncStorage user, IPeopleSyncStorage group, IPeopleSyncStorage userGroup, IPeopleSyncStorage persona)
        {
            if (!_canCollectMetrics)
                return;
            // Calls the single-tenant overload for each tenant, so CompleteProcess runs once per
            // tenant on every non-null source.
            foreach (var tenantId in tenantIds)
            {
                SaveMetrics(environment, tenantId, bookmark, user, group, userGroup, persona);
            }
        }
    }
}
