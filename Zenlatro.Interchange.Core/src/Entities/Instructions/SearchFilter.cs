/*
 * Search input with free text, a date range kept as strings, category strings and a page index.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;

    [Serializable]
    public class SearchFilter
    {
        public string SearchText { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public string[] Categories { get; set; }
        public int PageIndex { get; set; }
    }
}
