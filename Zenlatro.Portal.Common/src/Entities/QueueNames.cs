/*
 * Supplies queue names for one region: provision, subscription and BYOC provision names get the
 * region appended, while the people sync, user change and task queues use fixed names.
 */
namespace Zenlatro.Portal.Common.Entities;

public class QueueNames: IQueueNames
{
    private readonly string _region = string.Empty;
    private readonly string _syncTaskQueue = "peoplesynctask";
    private readonly string _syncPersonaTaskQueue = "peoplesyncpersonatask";
    private readonly string _vectorTaskQueue = "vectortask";
    /// <summary>
    /// Task queue defaults are replaced only by non-empty arguments; null or empty keeps them.
    /// </summary>
    public QueueNames(string region, string? queueName=null, string? vectorQueueName=null)
    {
        _region = region;
        if(!string.IsNullOrEmpty(queueName))
        _syncTaskQueue = queueName;

        if (!string.IsNullOrEmpty(queueName))
            _syncPersonaTaskQueue = queueName;

        if (!string.IsNullOrEmpty(vectorQueueName))
            _vectorTaskQueue = vectorQueueName;
    }

    /// <summary>
    /// Region "eastus" gives "provisioneastus"; an empty region gives just "provision".
    /// </summary>
    public string ProvisionQueueName { get { return  "provision" + _region; } }
    public string SubscriptionQueueName { get { return "subscriptions" + _region; } }
    public string SyncQueueName { get { return "peoplesync"; } }
    public string SyncTaskQueueName { get { return _syncTaskQueue ?? ""; } }
    public string SyncPersonaTaskQueueName { get { return _syncPersonaTaskQueue ?? ""; } }
    public string UserChangesQueueName { get { return  "user-changes"; } }
    public string VectorTaskQueueName => _vectorTaskQueue ?? "";
    public string ByocProvisionQueueName { get { return  "byocprovision" + _region; } }
}
