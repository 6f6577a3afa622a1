/*
 * Serializable identity of a term store, which taxonomy items reference through TermStore.
 */
using System;

namespace Zenlatro.Interchange.Core.Taxonomy
{
    [Serializable]
    public class MappingTermStore
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
