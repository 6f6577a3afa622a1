using Zenlatro.Interchange.Core.Entities.Item;
using System;
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities.Action;
using Zenlatro.Interchange.Core.Enums;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Interchange.Core.Entities;
using Zenlatro.Common.Entities.Query;

namespace Zenlatro.Interchange.Core.Interfaces
{
    /// <summary>
    /// Contract for adding, updating and reading items in a content app's list.
    /// </summary>
    public interface IContentAppService
    {
        /// <summary>
        /// Applies the field updates to the item and returns one result message per outcome.
        /// </summary>
        List<ActionResultMessage> Update(Item item, Dictionary<string, string> fieldUpdates, EditAction action);

        /// <summary>
        /// Adds item to the list
        /// </summary>
        /// <param name="fieldUpdates">Dictionary Updates field : value</param>
        /// <param name="action">Should the item be outdexed?</param>
        /// <returns></returns>
        List<ActionResultMessage> Add(Dictionary<string, string> fieldUpdates, EditAction action);

        /// <summary>
        /// Gets Item for a given id
        /// </summary>
        /// <param name="itemId">Sharepoint id</param>
        /// <returns></returns>
        Item GetItem(string itemId);

        /// <summary>
        /// Get Item for a given unique id
        /// </summary>
        /// <param name="uniqueid">GUID id</param>
        /// <param name="selectedFields">Fields to query</param>
        /// <returns></returns>
        Item GetItem(Guid uniqueid, List<string> selectedFields);

        /// <summary>
        /// Get item list - Deprecated
        /// </summary>
        /// <param name="paging">Paging data for item</param>
        /// <returns></returns>
        CamlQueryResponse<List<Item>> GetList(Common.Entities.Paging paging);

        /// <summary>
        /// List of items which generated through CAML Query
        /// </summary>
        /// <param name="paging">Paging object to set the PageSize, PageIndex and PageInformation</param>
        /// <param name="selectedFields">Fields which shoud display the result</param>
        CamlQueryResponse<List<Item>> GetList(Common.Entities.Paging paging, List<string> selectedFields);

        /// <summary>
        /// List of items which generated through CAML Query
        /// </summary>
        /// <param name="paging">Paging object to set the PageSize, PageIndex and PageInformation</param>
        /// <param name="selectedFields">Fields which shoud display the result</param>
        /// <param name="filters">Limit the result by using Expression Query. Refer <see cref="MappingQueryParameters(Expression expression)"/> to build the query </param>
        CamlQueryResponse<List<Item>> GetList(Common.Entities.Paging paging, List<string> selectedFields, Expression filters);

        /// <summary>
        /// Gets Current user from SharePoint
        /// </summary>
        /// <returns></returns>
        MappingUser GetCurrentUser();
    }
}
