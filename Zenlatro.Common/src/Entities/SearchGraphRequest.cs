/*
 * Search query with text, selected fields, ordering and paging; Paging starts as a new PageFilter.
 */
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities
{
    public class SearchGraphRequest
    {
        public string SearchText { get; set; }
        public string SelectFields { get; set; }
        public string OrderBy { get; set; }
        public PageFilter Paging { get; set; } = new PageFilter();
    }
}
