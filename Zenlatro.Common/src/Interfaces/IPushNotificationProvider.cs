using Zenlatro.Common.Entities;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Class IPushNotificationProvider
    /// </summary>
    public interface IPushNotificationProvider
    {
        /// <summary>
        /// Sends the push notification asynchronous.
        /// </summary>
        /// <param name="qm">The qm.</param>
        /// <returns>Task&lt;CommunicationResult&gt;.</returns>
        Task<CommunicationResult> SendPushNotificationAsync(CommunicationQueueMessage qm);
    }
}
