/*
 * Read-only names of six queues, letting each implementation supply its own queue names.
 */
namespace Zenlatro.Portal.Common.Entities;

public interface IQueueNames
{
    string ProvisionQueueName { get; }

    string SubscriptionQueueName { get; }

    string SyncQueueName { get; }

    string SyncTaskQueueName { get; }

    string UserChangesQueueName { get; }
    string ByocProvisionQueueName { get; }
}
