/*
 * Abstract bucket shape holding a value type, identifiers, an item count, a range flag and string
 * interval bounds.
 */
namespace Zenlatro.Common.Entities.Query.Kql
{
    public abstract class KqlFacetBucket
    {
        public KqlValueType ValType { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsRange { get; set; }

        public int ItemCount { get; set; }

        public string UpperInterval { get; set; }

        public string LowerInterval { get; set; }
    }
}
