/*
 * Declares one synchronous search that turns KeywordQueryCriteria into a KeywordQueryResponse
 * holding a List of Item.
 */
using System.Collections.Generic;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Common.Entities.Query;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ISearchService : IBaseService
    {
        KeywordQueryResponse<List<Item>> Search(KeywordQueryCriteria criteria);
    }
}
