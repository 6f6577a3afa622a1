/*
 * Search criteria for listing form submissions: free text, a date range and status kept as
 * strings, the form and reference list to search, the page index, and the sort field and
 * direction.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class FormDataSearchViewModel
    {
        public string SearchText { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string Status { get; set; }
        public string FormReferenceListId { get; set; }
        public string FormReferenceListName { get; set; }
        public string FormName { get; set; }
        public int PageIndex { get; set; }
        public string SortField { get; set; }
        public string SortOrder { get; set; }
    }
}
