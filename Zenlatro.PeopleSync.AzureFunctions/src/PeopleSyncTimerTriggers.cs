/*
 * Timer-triggered functions that each log a start line, run one scheduled job and then log when
 * the timer fires next. Each schedule is a cron expression read from the app setting named between
 * percent signs, such as DeltaTriggerCron. Most jobs are static calls into
 * PeopleSyncTimerProcessor or ServiceConnectivityValidator that receive the one shared logger. The
 * purge job instead uses an injected Durable Task client to delete old orchestration instance
 * history in two passes, completed instances first and failed ones second.
 */
using System;
using System.Threading.Tasks;
using Zenlatro.PeopleSync.AzureFunctions.Core;
using Microsoft.Azure.Functions.Worker;
using Microsoft.DurableTask.Client;
using Microsoft.Extensions.Logging;

namespace Zenlatro.PeopleSync.AzureFunctions
{
    public class PeopleSyncTimerTriggers
    {
        private readonly ILogger _logger;

        /// <summary>
        /// The logger is created once per instance, with this class as its category, and every
        /// trigger below writes through it.
        /// </summary>
        public PeopleSyncTimerTriggers(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<PeopleSyncTimerTriggers>();
        }

        [Function("PeopleSyncDeltaTrigger")]
        public void RunDeltaTrigger([TimerTrigger("%DeltaTriggerCron%")] TimerInfo myTimer)
        {
            _logger.LogInformation($"C# Timer trigger function executed at: {DateTime.Now}");
            // The processor call runs synchronously; if it throws, the invocation fails and the
            // next-schedule line below is not logged.
            PeopleSyncTimerProcessor.GenerateDeltaSyncs(_logger);
            // ScheduleStatus can be null, so the next occurrence is logged only when the host
            // supplies it; each trigger here ends with the same guard.
            if (myTimer.ScheduleStatus != null) _logger.LogInformation($"Next timer schedule at: {myTimer.ScheduleStatus.Next}");
        }

        //Unused Function
        [Function("PeopleSyncExternalAssemblyTrigger")]
        public void RunExteranlAssemblyTrigger([TimerTrigger("%ExternalAssemblyTriggerCron%")] TimerInfo myTimer)
        {
            _logger.LogInformation($"C# Timer trigger function executed at: {DateTime.Now}");
            if (myTimer.ScheduleStatus != null) _logger.LogInformation($"Next timer schedule at: {myTimer.ScheduleStatus.Next}");
        }

        //Monitor trigger
        [Function("PeopleSyncMonitorTrigger")]
        public void RunMonitorTrigger([TimerTrigger("%RunMonitorTriggerCron%")] TimerInfo myTimer)
        {
            _logger.LogInformation($"Run Monitor Trigger function executed at: {DateTime.Now}");
            PeopleSyncTimerProcessor.TriggerPeopleSyncMonitorStatus(_logger);
            if (myTimer.ScheduleStatus != null) _logger.LogInformation($"Next timer schedule at: {myTimer.ScheduleStatus.Next}");
        }

        [Function("ServiceConnectivityValidatorTrigger")]
        public void RunServiceValidateTrigger([TimerTrigger("%ConnectivityCheckTriggerCron%")] TimerInfo myTimer)
        {
            _logger.LogInformation($"ServiceConnectivityValidator Timer trigger function executed at: {DateTime.Now}");
            
            ServiceConnectivityValidator.ValidateServiceConnectivity(_logger);
            if (myTimer.ScheduleStatus != null) _logger.LogInformation($"Next timer schedule at: {myTimer.ScheduleStatus.Next}");
        }

        [Function("ClientExpiryTrigger")]
        public void RunClientExpiryTrigger([TimerTrigger("%ClientExpiryTriggerCron%")] TimerInfo myTimer)
        {
            _logger.LogInformation($"ClientExpiryTrigger Timer trigger function executed at: {DateTime.Now}");

            PeopleSyncTimerProcessor.GenerateClientExpiryReport(_logger);

            if (myTimer.ScheduleStatus != null) _logger.LogInformation($"Next timer schedule at: {myTimer.ScheduleStatus.Next}");
        }

        //ForceFullSyncTrigger
        [Function("ForceFullSyncTrigger")]
        public void RunForceFullSyncTrigger([TimerTrigger("%ForceFullSyncTriggerCron%")] TimerInfo myTimer)
        {
            _logger.LogInformation($"ForceFullSyncTrigger Timer trigger function executed at: {DateTime.Now}");
            PeopleSyncTimerProcessor.ForceFullSync(_logger);

            if (myTimer.ScheduleStatus != null) _logger.LogInformation($"Next timer schedule at: {myTimer.ScheduleStatus.Next}");
        }

        /// <summary>
        /// Day offsets from now that bound the purge windows, read once per process with defaults
        /// of -30, -1 and -15; a setting that is not an integer makes int.Parse throw while the
        /// class is being initialized.
        /// </summary>
        static readonly int PurgeDocumentFrom = int.Parse(Environment.GetEnvironmentVariable("PurgeDocumentFrom") ?? "-30");
        static readonly int PurgeCompletedDocumentTo = int.Parse(Environment.GetEnvironmentVariable("PurgeCompletedDocumentTo") ?? "-1");
        static readonly int PurgeFailedDocumentTo = int.Parse(Environment.GetEnvironmentVariable("PurgeFailedDocumentTo") ?? "-15");

        [Function("PurgeDocumentVectorHistoryTrigger")]
        public async Task PurgeDocumentVectorHistoryTrigger([TimerTrigger("%PurgeDocumentVectorHistoryTriggerCron%")] TimerInfo myTimer, [DurableClient] DurableTaskClient client)
        {
            _logger.LogInformation($"PurgeDocumentVectorHistoryTrigger Timer trigger function executed at: {DateTime.Now}");

            // First pass: with the defaults, completed instances created between 30 days ago and 1
            // day ago are purged, so the most recent day of completed history is kept.
            var purgeQueryCondition = new PurgeInstancesFilter
            {
                CreatedFrom = DateTime.UtcNow.AddDays(PurgeDocumentFrom),
                CreatedTo = DateTime.UtcNow.AddDays(PurgeCompletedDocumentTo),
                Statuses = new[] {
                    OrchestrationRuntimeStatus.Completed,
                },
            };
            // Recursive purging also removes the sub-orchestrations started by each matched
            // instance.
            await client.PurgeAllInstancesAsync(purgeQueryCondition, new PurgeInstanceOptions(Recursive: true));
            _logger.LogInformation($"PurgeDocumentVectorHistoryTrigger Completed executed at: {DateTime.Now}");

            // Second pass keeps the same start but ends at PurgeFailedDocumentTo, so failed
            // instances stay longer: with the defaults, only those created between 30 and 15 days
            // ago are removed.
            purgeQueryCondition = new PurgeInstancesFilter
            {
                CreatedFrom = DateTime.UtcNow.AddDays(PurgeDocumentFrom),
                CreatedTo = DateTime.UtcNow.AddDays(PurgeFailedDocumentTo),
                Statuses = new[] {
                    OrchestrationRuntimeStatus.Failed,
                },
            };
            var result = await client.PurgeAllInstancesAsync(purgeQueryCondition, new PurgeInstanceOptions(Recursive: true));
            _logger.LogInformation($"PurgeDocumentVectorHistoryTrigger Failed executed at: {DateTime.Now}");

            if (myTimer.ScheduleStatus != null) _logger.LogInformation($"Next timer schedule at: {myTimer.ScheduleStatus.Next}");
        }
    }
}
