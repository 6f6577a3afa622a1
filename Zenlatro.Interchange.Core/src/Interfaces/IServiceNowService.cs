/*
 * Declares access to a ServiceNow connector: filtered paged queries returning rows as
 * dictionaries, deleting a table item, and reading, upserting and setting the password of the
 * connector configuration for a tenant and site. Every method is asynchronous and wrapped in
 * ApiResponse except GetConnectorPassword, which works synchronously on a connector already in
 * hand.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Entities.ServiceNow;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface IServiceNowService
    {
       Task<ApiResponse<Page<Dictionary<string, object>>>> QueryAsync(ServiceNowFilter filter);

       Task<ApiResponse<string>> DeleteTableItemAsync(string tenantId, string siteId, string tableName, string itemId);
       Task<ApiResponse<ServiceNowConnector>> GetConnectorAsync(string tenantId, string siteId, bool useCache = true);
       Task<ApiResponse<ServiceNowConnector>> UpsertConnectorAsync(ServiceNowConnector snc);
       Task<ApiResponse<ServiceNowConnector>> SetConnectorPasswordAsync(string tenantId, string siteId, string openPassword, IdName updatedBy);
       string GetConnectorPassword(ServiceNowConnector snc);
    }
}
