/*
 * Recursive taxonomy node. Each term holds its child nodes in TermSets, which the constructor
 * starts empty, plus tagging and open-term-set flags.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class TaxonomyTree
    {
        public TaxonomyTree()
        {
            TermSets = new List<TaxonomyTree>();
        }
        public bool EnableTagging { get; set; }

        public string TermName { get; set; }

        public List<Zenlatro.Common.Entities.TaxonomyTree> TermSets { get; set; }

        public bool IsOpenTermSet { get; set; }

    }
}
