using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Rest
{
    /// <summary>
    /// One page of results with its paging data.
    /// </summary>
    [Serializable]
    public class Page<T>
    {
        public Page() { }

        public Page(IList<T> contents, PageMetadata paging)
        {
            Contents = contents;
            Paging = paging;
        }

        public IList<T> Contents { get; set; }

        public PageMetadata Paging { get; set; }
    }
}
