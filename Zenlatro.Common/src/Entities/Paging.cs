using System;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// Page of a query: 1-based page index, page size and a total row count.
    /// </summary>
    [Serializable]
    public class Paging
    {
        public Paging() : this(1, 20) { }

        public Paging(int pageIndex, int pageSize)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
        }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public int TotalRows { get; set; }
    }
}
