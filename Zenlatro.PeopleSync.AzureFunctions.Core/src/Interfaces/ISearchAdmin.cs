using Zenlatro.Common.Entities.PeopleSync;
using Zenlatro.Portal.Common.Entities.PeopleSync;

namespace Zenlatro.Portal.Common.Interfaces;

/// <summary>
/// Search indexes of a tenant and of the AI assets (012's AzureStorage.SearchAdmin).
/// </summary>
public interface ISearchAdmin
{
    void CreateUpdateIndex(List<TenantSchema> properties, TenantConfig tenant);

    Dictionary<string, Dictionary<string, SearchIndexOptions>> GetSearchIndexDetails(TenantConfig tenant, string indexName = null);

    Dictionary<string, Dictionary<string, SearchIndexOptions>> GetAiAssetsSearchIndexDetails(string indexName = null);
}
