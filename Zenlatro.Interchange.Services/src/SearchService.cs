/*
 * Runs a keyword search through the content type service after filling in defaults, then passes
 * the relevant results to AddAppsToItems before returning the response. GetDefaults must run first
 * so every search has a sort order and a known field list.
 */
using Zenlatro.Common;
using Zenlatro.Common.Entities;
using Zenlatro.Common.Entities.Query;
using Zenlatro.Common.Entities.Query.Expressions;
using Zenlatro.Common.Enums;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Interfaces;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Services
{
  /// <summary>
  /// Service methods for Search Operations
  /// </summary>
  public class SearchService : BaseService, ISearchService
  {
    public KeywordQueryResponse<List<Item>> Search(KeywordQueryCriteria criteria)
    {

      criteria = this.GetDefaults(criteria);

      var response = ContentTypeServiceInstance.Search(criteria);
      AddAppsToItems(response.RelevantResults);
      return response;
    }

    private KeywordQueryCriteria GetDefaults(KeywordQueryCriteria criteria)
    {
      criteria = DefaultOrderBy(criteria);
      // Any SelectFields the caller set are replaced, not merged, with the default set plus these
      // five fields.
      criteria.SelectFields = ExpressionUtility.SelectDefaultFieldsUnionWith(new string[] { "FileType", "Path", "OriginalPath", "HitHighlightedSummary", "ListItemId" });
      return criteria;
    }

    private KeywordQueryCriteria DefaultOrderBy(KeywordQueryCriteria criteria)
    {
      // A null list and an empty list both count as unset. The caller's criteria object is changed
      // in place and the same reference is returned.
      if (criteria.OrderBy == null || criteria.OrderBy.Count == 0)
      {
        criteria.OrderBy = new List<SortOrder>
        {
          new SortOrder(GenericListProperty.Modified, SortDirection.Descending)
        };
      }
      return criteria;
    }
  }
}
