/*
 * Holds one page of form items, a page index, and whether forms from all sites are included.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class FormDetails
    {
        public List<FormItem> FormItems { get; set; }
        public int PageIndex { get; set; }
        public bool ShowFormsFromAllSites { get; set; }
        public FormDetails()
        {
            FormItems = new List<FormItem>();
            // Set to -1 rather than the default 0, while FormItems starts as an empty list ready
            // for Add.
            PageIndex = -1;
        }
    }
}
