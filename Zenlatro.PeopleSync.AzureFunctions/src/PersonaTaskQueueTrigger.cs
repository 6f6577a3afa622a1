/*
 * Takes persona task messages from the queue named by the PersonaTaskQueueName setting and awaits
 * PersonaTaskProcessor.Run with the raw message text, a logger from the function context and the
 * delivery count.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using Zenlatro.PeopleSync.AzureFunctions.Core;

namespace Zenlatro.PeopleSync.AzureFunctions
{
    public static class PersonaTaskQueueTrigger
    {
        [Function("PersonaTaskQueueTrigger")]
        public static async Task Run([QueueTrigger("%PersonaTaskQueueName%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            // DequeueCount comes from the queue trigger's binding data; it is 1 on the first
            // delivery and rises by one each time the message is delivered again after a failed
            // run.
            int nDequeueCount = Convert.ToInt32(context.BindingContext.BindingData["DequeueCount"]);
            var logger = context.GetLogger("PersonaTaskQueueTrigger");
            await PersonaTaskProcessor.Run(myQueueItem, logger, nDequeueCount);
        }
    }
}
