using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;

namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// One tenant's sync worker, as the queue processors call it.
/// </summary>
public interface IPeopleSyncManager
{
    Task Initialize(string environment);

    Task<SyncBookmarks> GetInitialBookmarks();

    Task<QueryResult> GetGroupSyncData(string nextLink, bool resetProcessedIds, int cosmosDbTTLInSecs);

    Task<QueryResult> GetUserSyncData(string nextLink, bool resetProcessedIds, int cosmosDbTTLInSecs);

    Task ProcessGroup(QueueData request, int cosmosDbTTLInSecs);

    Task ProcessUser(QueueData request, int cosmosDbTTLInSecs);

    /// <summary>
    /// A reset marks every row soft-deleted (the default); passing false removes the rows already
    /// soft-deleted.
    /// </summary>
    Task<PeopleSyncQueueData> MarkAllEntityAsDeleted(PeopleSyncQueueData request, string type, int cosmosDbTTLInSecs, bool isSoftDelete = true);

    Task<string> MarkEntityAsSoftDeleteWithContinuation(string column, string value, string type, string continuation);

    Task<List<TenantSchema>> GetTenantSchemaProperties(QueueData request);

    Task<bool> DetachPersonaForAllUsersAsync(PersonaSettings persona);

    Task<PersonaSettings> AttachPersonaForAllUsersAsync(PersonaSettings persona);

    Task<bool> RemovePersonaMarkedAsDeleted(PersonaSettings persona, int cosmosDbTTLInSecs);

    Task MergeVectorDataForUser(QueueData request);
}
