/*
 * Three queue-triggered functions each hand the message text from their own queue, named by an app
 * setting and read over the AzureConnectionString connection, to a matching processor. Each passes
 * a logger named after the function. Each first sets the runtime switch that allows
 * BinaryFormatter serialization, then makes its call.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using Zenlatro.PeopleSync.AzureFunctions.Core;

namespace Zenlatro.PeopleSync.AzureFunctions
{
    public static class PeopleSyncQueueTriggers
    {
        // The steps of a tenant's sync, queued by the timers and by each step for the next one
        [Function("PeopleSyncQueueTrigger")]
        public static async Task Run([QueueTrigger("%PeopleSyncQueueName%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            // Set before the processor is called, so the switch holds for everything the processor
            // does in this run.
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            // The category matches the function name, so log entries show which trigger wrote
            // them.
            var logger = context.GetLogger("PeopleSyncQueueTrigger");
            await PeopleSyncProcessor.Run(myQueueItem, logger);
        }

        // One group or user of a tenant, queued by the sync steps
        [Function("PeopleSyncTaskQueueTrigger")]
        public static async Task RunTask([QueueTrigger("%PeopleSyncTaskQueueName%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var logger = context.GetLogger("PeopleSyncTaskQueueTrigger");
            await PeopleSyncTaskProcessor.Run(myQueueItem, logger);
        }

        /// <summary>
        /// Entries of the task poison queue are handled synchronously, and the function ends when
        /// the processor's Run returns.
        /// </summary>
        [Function("PeopleSyncTaskPoisonQueueTrigger")]
        public static void RunTaskPoison([QueueTrigger("%PeopleSyncTaskPoisonQueueName%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var logger = context.GetLogger("PeopleSyncTaskPoisonQueueTrigger");
            PeopleSyncTaskPoisonQueueProcessor.Run(myQueueItem, logger);
        }
    }
}
