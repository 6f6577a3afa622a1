/*
 * A term set. Its constructor replaces the empty list the base constructor created with another
 * empty one.
 */
using System;

namespace Zenlatro.Interchange.Core.Taxonomy
{
    [Serializable]
    public class MappingTermSet : MappingTermSetItem
    {
        public MappingTermSet()
        {
            MappingTerms = new System.Collections.Generic.List<MappingTerm>();
        }
    }
}
