using System.Threading.Tasks;
using System;
namespace Zenlatro.PeopleSync.Core.Interfaces
{
    /// <summary>
    /// Queue used by the people-sync process.
    /// </summary>
    public interface IPeopleSyncQueue
    {
        /// <summary>
        /// Returns the next message as a dynamic value.
        /// </summary>
        dynamic GetMessage();
        void AddMessage(string message);
        /// <summary>
        /// Deletes a message previously returned by GetMessage.
        /// </summary>
        void DeleteMessage(dynamic message);
        /// <summary>
        /// Removes objects whose names start with the given prefix.
        /// </summary>
        void RemoveObjects(string startsWith);

        /// <summary>
        /// Queues one entry of a sync stage: queueOperation is the kind of entity, queueOperationType
        /// the stage, dataAction the action with its entity (null opens a stage). The entry goes to
        /// the stage's queue, named after this queue and the stage ("{QueueName}-{stage}" in
        /// lowercase), as JSON {"Operation", "OperationType", "TenantId", "Action"} with the
        /// enums written by name.
        /// </summary>
        Task Write(Enum queueOperation, Enum queueOperationType, string tenantId, object dataAction);

        /// <summary>
        /// Points the queue at one stage's entries, for IsEmpty.
        /// </summary>
        void SetQueueType(Enum queueOperationType);

        /// <summary>
        /// True when the current stage's queue holds no entry, or when it has been waited on for
        /// more than runTimeInMins minutes since SetQueueType.
        /// </summary>
        Task<bool> IsEmpty(int runTimeInMins);

        /// <summary>
        /// Creates the stage queues that do not exist yet.
        /// </summary>
        Task CheckAndCreateContainer();
    }
}
