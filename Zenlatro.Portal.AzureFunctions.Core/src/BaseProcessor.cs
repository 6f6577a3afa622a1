using Zenlatro.Portal.Common.Utilities;

namespace Zenlatro.Portal.AzureFunctions.Core
{
    public class BaseProcessor
    {
        /// <summary>
        /// Adds Request to the Queue
        /// </summary>
        /// <param name="connection">AzureConnectionString</param>
        /// <param name="request">Request to add</param>
        /// <param name="queueName">QueueName</param>
        /// <param name="visibilityDelay">(Optional)Time to delay before process</param>

        protected void Enqueue(string connection, object request, string queueName, int visibilityDelay = 0)
        {
            // A new QueueManager is built on every call.
            var queue = new QueueManager(connection, queueName);
            // Casting to dynamic picks the InsertEntity overload at runtime from the request's
            // actual type, not from object.
            queue.InsertEntity((dynamic)request, visibilityDelay);
        }
    }
}
