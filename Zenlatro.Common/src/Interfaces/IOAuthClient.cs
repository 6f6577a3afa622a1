using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Services.Request;
using Zenlatro.Common.Entities.SpBatching;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// REST client calls for SharePoint and Graph. Every call takes the access token explicitly and
    /// returns a dynamic payload unless another type is named.
    /// </summary>
    public interface IOAuthClient
    {
        #region SharePoint

        /// <summary>
        /// Add List Record
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="listName"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        Task<dynamic> AddSharePointListItem(string token, string siteUrl, string listName, string item);

        /// <summary>
        /// Update Share Point List Item
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="listName"></param>
        /// <param name="itemId"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        Task<dynamic> UpdateSharePointListItem(string token, string siteUrl, string listName, string itemId, string item);

        /// <summary>
        /// Delete List Record
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="listName"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        Task<dynamic> DeleteSharePointListItem(string token, string siteUrl, string listName, string itemId);

        /// <summary>
        /// Recycle List Item
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="listName"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        Task<dynamic> RecycleSharePointListItem(string token, string siteUrl, string listName, string itemId);

        /// <summary>
        /// Get all List
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <returns></returns>
        Task<dynamic> GetAllSharePointList(string token, string siteUrl);

        /// <summary>
        /// Get all the files within a folders
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="folderPath"></param>
        /// <param name="queryParams">Property bag containing limit, skip, orderby, and search parameter values</param>
        /// <param name="additionalPath">Additional path parameters that should be passed to sharepoint. This is used to fetch going the folder hierarchy or to get the folder field attributes</param>
        /// <param name="includeMetadata"></param>
        /// <returns></returns>
        Task<dynamic> GetFolderByServerRelativePath(string token, string siteUrl, string folderPath, Dictionary<string, string> queryParams, string additionalPath = null, bool includeMetadata = true);

        /// <summary>
        ///Create New Folder
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        Task<dynamic> AddSharePointFolder(string token, string siteUrl, string folderPath);

        /// <summary>
        /// Delete Folder
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="folderPath"></param>
        Task<dynamic> DeleteSharePointFolder(string token, string siteUrl, string folderPath);

        /// <summary>
        /// Rename Folder
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="folderPath"></param>
        /// <param name="folderNewName"></param>
        /// <param name="folderODataType"></param>
        Task<dynamic> RenameSharePointFolder(string token, string siteUrl, string folderPath, string folderNewName, string folderODataType);

        /// <summary>
        /// Query SharePoint Lists
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="skipToken">used for paginating response from the server</param>
        /// <param name="oDataParams"></param>
        /// <returns></returns>
        Task<dynamic> QuerySharePointLists(string token, string siteUrl, string skipToken, Dictionary<string, string> oDataParams);

        /// <summary>
        /// Get SharePoint List Item from List ID or List Name and Item ID
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="listIdOrName"></param>
        /// <param name="itemId"></param>
        /// <param name="selectFields"></param>
        /// <param name="extendedProperty">The extended property to get from sharepoint</param>
        /// <returns></returns>
        Task<dynamic> QuerySharePointListItem(string token, string siteUrl, string listIdOrName, string itemId, string selectFields, string extendedProperty = null);

        /// <summary>
        /// Create Folder in SharePoint List
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="listName"></param>
        /// <param name="folderName"></param>
        /// <param name="parentFolderPath"></param>
        /// <returns></returns>
        Task<dynamic> AddSharePointListFolder(string token, string siteUrl, string listName, string folderName, string parentFolderPath);

        /// <summary>
        /// Query SharePoint List Items via CAML
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="listName"></param>
        /// <param name="camlQuery"></param>
        /// <param name="odataQuery"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        Task<dynamic> QuerySharePointListItemsUsingCaml(string token, string siteUrl, string listName, string camlQuery, string odataQuery, string pageInfo = "");

        /// <summary>
        /// Get Sharepoint list item version history
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="queryParams"></param>
        /// <param name="listName"></param>
        /// <param name="itemId"></param>
        /// <returns></returns>
        Task<dynamic> GetListItemVersionHistory(string token, string siteUrl, Dictionary<string, string> queryParams, string listName, string itemId);

        /// <summary>
        /// Query SharePoint LIst Items via OData GET
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="listName"></param>
        /// <param name="odataQuery"></param>
        /// <param name="includeMetadata"></param>
        /// <returns></returns>
        Task<dynamic> QuerySharePointListItemsUsingODataGet(string token, string siteUrl, string listName, string odataQuery, bool includeMetadata = true);

        /// <summary>
        /// Get List schema XML
        /// </summary>
        /// <returns></returns>
        Task<dynamic> QueryListFieldSchemaXml(string token, string listName, string siteUrl);

        /// <summary>
        /// Copies the item at sourceRelativeUrl into the target folder.
        /// </summary>
        Task<dynamic> CopyToTargetFolder(string token, string siteUrl, string sourceRelativeUrl, TargetFolder targetFolder);

        /// <summary>
        /// Get current user sp groupse in a site collection
        /// </summary>
        /// <param name="token">token</param>
        /// <param name="siteUrl">site url</param>
        /// <returns>list of user sp groups</returns>
        Task<List<SpPrincipalGroup>> GetCurrentUserSpGroups(string token, string siteUrl);

        /// <summary>
        /// Share Point batch request
        /// </summary>
        /// <param name="token"></param>
        /// <param name="batchRequest"></param>
        /// <returns></returns>
        Task<SpBatchRequest> SharePointBatchExecute(string token, SpBatchRequest batchRequest);

        /// <summary>
        /// Get list item or document using UniqueId
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="uniqueId"></param>
        /// <param name="odataQuery"></param>
        /// <param name="additionalPath"></param>
        /// <param name="includeMetadata"></param>
        /// <returns></returns>
        Task<dynamic> GetFileByUniqueId(string token, string siteUrl, string uniqueId, string odataQuery, string additionalPath = null, bool includeMetadata = true);

        /// <summary>
        /// Check folder exist or not.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="siteUrl"></param>
        /// <param name="folderRelativePath"></param>
        /// <returns></returns>
        Task<bool> DoesSharePointFolderExist(string token, string siteUrl, string folderRelativePath);

        /// <summary>
        /// Query Graph Data
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="headers"></param>
        /// <param name="token"></param>
        /// <param name="honorNonIndexedFields"></param>
        /// <returns></returns>
        Task<dynamic> QueryGraphData(string uri, Dictionary<string, string> headers, string token, bool honorNonIndexedFields = false);

        #endregion SharePoint
    }
}
