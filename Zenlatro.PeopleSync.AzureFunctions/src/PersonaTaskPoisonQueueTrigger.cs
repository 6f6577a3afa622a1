/*
 * Handles each message from the queue named by the PersonaTaskPoisonQueueName setting, on the
 * AzureConnectionString connection, by passing the raw message text and a logger from the function
 * context to PersonaTaskPoisonQueueProcessor.Run, which runs synchronously.
 */
using System;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using Zenlatro.PeopleSync.AzureFunctions.Core;

namespace Zenlatro.PeopleSync.AzureFunctions
{
    public static class PersonaTaskPoisonQueueTrigger
    {
        [Function("PersonaTaskPoisonQueueTrigger")]
        public static void Run([QueueTrigger("%PersonaTaskPoisonQueueName%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var log = context.GetLogger("PersonaTaskPoisonQueueTrigger");
            PersonaTaskPoisonQueueProcessor.Run(myQueueItem, log);
        }
    }
}
