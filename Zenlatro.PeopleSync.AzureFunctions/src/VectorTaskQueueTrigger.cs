/*
 * Six queue-triggered functions, one on the queue named by VectorTaskQueueName and one each on
 * VectorTaskQueueName_G1 through _G5, pass every message to the same VectorTaskProcessor.Run. The
 * functions differ only in the queue they listen to, so a message gets the same handling on
 * whichever of the six queues it is placed, and the host polls each queue separately. All six log
 * under the single category VectorTaskQueueTrigger, so log filters cannot tell the queues apart by
 * category.
 */
using System;
using Microsoft.Azure.Functions.Worker;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Zenlatro.PeopleSync.AzureFunctions.Core;

namespace Zenlatro.PeopleSync.AzureFunctions
{
    public static class VectorTaskQueueTrigger
    {

        /// <summary>
        /// Base queue; the host and the logs show the function name PeopleVectorQueueTrigger, not
        /// the method name Run.
        /// </summary>
        [Function("PeopleVectorQueueTrigger")]
        public static async Task Run([QueueTrigger("%VectorTaskQueueName%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var logger = context.GetLogger("VectorTaskQueueTrigger");
            await VectorTaskProcessor.Run(myQueueItem, logger);
        }

        /// <summary>
        /// Group queues G1 to G5 repeat the base handler. Adding another group needs a new method
        /// with its own Function name and queue setting, and that setting must exist in
        /// configuration, or the host cannot resolve the queue name.
        /// </summary>
        [Function("PeopleVectorQueueTrigger_G1")]
        public static async Task PeopleVectorQueueTriggerForCustomerGroup1([QueueTrigger("%VectorTaskQueueName_G1%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var logger = context.GetLogger("VectorTaskQueueTrigger");
            await VectorTaskProcessor.Run(myQueueItem, logger);
        }

        [Function("PeopleVectorQueueTrigger_G2")]
        public static async Task PeopleVectorQueueTriggerForCustomerGroup2([QueueTrigger("%VectorTaskQueueName_G2%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var logger = context.GetLogger("VectorTaskQueueTrigger");
            await VectorTaskProcessor.Run(myQueueItem, logger);
        }

        [Function("PeopleVectorQueueTrigger_G3")]
        public static async Task PeopleVectorQueueTriggerForCustomerGroup3([QueueTrigger("%VectorTaskQueueName_G3%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var logger = context.GetLogger("VectorTaskQueueTrigger");
            await VectorTaskProcessor.Run(myQueueItem, logger);
        }
        
        [Function("PeopleVectorQueueTrigger_G4")]
        public static async Task PeopleVectorQueueTriggerForCustomerGroup4([QueueTrigger("%VectorTaskQueueName_G4%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var logger = context.GetLogger("VectorTaskQueueTrigger");
            await VectorTaskProcessor.Run(myQueueItem, logger);
        }

        /// <summary>
        /// Because the processor is awaited, an exception it throws fails the invocation, and the
        /// queue binding then delivers the message again.
        /// </summary>
        [Function("PeopleVectorQueueTrigger_G5")]
        public static async Task PeopleVectorQueueTriggerForCustomerGroup5([QueueTrigger("%VectorTaskQueueName_G5%", Connection = "AzureConnectionString")] string myQueueItem, FunctionContext context)
        {
            AppContext.SetSwitch("System.Runtime.Serialization.EnableUnsafeBinaryFormatterSerialization", true);
            var logger = context.GetLogger("VectorTaskQueueTrigger");
            await VectorTaskProcessor.Run(myQueueItem, logger);
        }
    }
}
