using System;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// Base of paged queries: 1-based page index, page size, sort order and, where the store
    /// supports it, a position marker (PagePosition) from which the page starts.
    /// </summary>
    [Serializable]
    public class PageFilter : IValidatable
    {
        public PageFilter() : this(1, 20) { }

        public PageFilter(ushort pageIndex, ushort pageSize, string startIdAfterSort = null, OrderBy orderBy = null)
        {
            PageIndex = pageIndex;
            PageSize = pageSize;
            PagePosition = startIdAfterSort;
            OrderBy = orderBy;
        }

        public ushort PageIndex { get; set; }

        public ushort PageSize { get; set; }

        public string PagePosition { get; set; }

        public OrderBy OrderBy { get; set; }

        public bool SupportsPagePosition { get; set; } = true;

        public virtual ValidationResponse Validate(string prefix = "")
        {
            var vr = new ValidationResponse();
            vr.CheckIsTrue(PageIndex >= 1, prefix + nameof(PageIndex), "must be 1 or more");
            vr.CheckIsTrue(PageSize >= 1, prefix + nameof(PageSize), "must be 1 or more");
            vr.CheckIsTrue(SupportsPagePosition || string.IsNullOrEmpty(PagePosition), prefix + nameof(PagePosition), "is not supported");
            return vr;
        }
    }
}
