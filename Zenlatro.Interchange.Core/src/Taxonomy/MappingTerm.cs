/*
 * A term node. Inheriting MappingTermSetItem gives it its own MappingTerms child list, and Parent
 * and SourceTerm link it to other terms.
 */
using System;

namespace Zenlatro.Interchange.Core.Taxonomy
{
    [Serializable]
    public class MappingTerm : MappingTermSetItem
    {
        public bool IsDeprecated { get; set; }
        public bool IsKeyword { get; set; }
        public bool IsRoot { get; set; }
        public bool IsSourceTerm { get; set; }
        public MappingTerm Parent { get; set; }
        public string PathOfTerm { get; set; }
        public MappingTerm SourceTerm { get; set; }
        public int TermsCount { get; set; }
    }
}
