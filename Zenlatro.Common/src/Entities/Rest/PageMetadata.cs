using System;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// Where a returned page stands: its index and size and the position markers around it.
    /// </summary>
    [Serializable]
    public class PageMetadata
    {
        public PageMetadata() { }

        public PageMetadata(PageFilter filter)
        {
            if (filter != null)
            {
                PageIndex = filter.PageIndex;
                PageSize = filter.PageSize;
                CurrentPagePosition = filter.PagePosition;
            }
        }

        public int PageIndex { get; set; }

        public int PageSize { get; set; }

        public string CurrentPagePosition { get; set; }

        public string PreviousPagePosition { get; set; }

        public string NextPagePosition { get; set; }

        /// <summary>
        /// 1-based index of the first item of the given 1-based page.
        /// </summary>
        public static int CalculateStartIndex(int pageSize, int pageIndex) => (pageIndex - 1) * pageSize + 1;
    }
}
