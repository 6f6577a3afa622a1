/*
 * Resolves a tenant's background worker from the sync request once, at construction, then runs it
 * to completion and logs its start and end with the environment and tenant id.
 */
using Zenlatro.Common;
using Zenlatro.PeopleSync.Core.Entities;
using Zenlatro.PeopleSync.Core.Interfaces;

namespace Zenlatro.PeopleSync.Core.Implementation
{
    public class RunBackgroundWorker
    {
        public RunBackgroundWorker(SyncRequest configuration, string environment)
        {
            _environment = environment;
            _tenantId = configuration.TenantConfiguration.TenantId;
            _backgroundWorker = Utility.GetBackgroundWorkerAssembly(configuration.TenantConfiguration.BackgroundWorkerAssemblyType, environment);
        }

        private readonly string _environment;
        private readonly string _tenantId;
        private readonly IBackgroundWorker _backgroundWorker;

        public void Run()
        {
            // A null worker makes Run return without logging anything.
            if (_backgroundWorker == null)
            {
                return;
            }
            ConsoleLogger.ShowInfo($"BackgroundWorker process started for {_environment} - {_tenantId}.");
            // Blocks until the worker's run finishes, so the completion message only follows a
            // finished run.
            _backgroundWorker.Run().Wait();
            ConsoleLogger.ShowInfo($"BackgroundWorker process completed for {_environment} - {_tenantId}.");
        }
    }
}
