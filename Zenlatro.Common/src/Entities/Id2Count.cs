/*
 * Identifier carrying two counters, with equality, hashing and ordering based only on Id. Counts
 * are ignored, so two entries with the same Id are treated as the same key in sets and
 * dictionaries.
 */
using System;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities
{
    public class Id2Count : IComparable<Id2Count>
    {
        public string Id { get; set; }

        public uint Count1 { get; set; }

        public uint Count2 { get; set; }

        public int CompareTo(Id2Count other)
        {
            // A null other sorts before this instance.
            if (other == null)
                return 1;

            return Id.CompareTo(other.Id);
        }

        public override bool Equals(object obj)
        {
            if (obj is Id2Count id2Count)
                return Equals(id2Count);

            return false;
        }

        public bool Equals(Id2Count idC)
        {
            // Passes each Id through Validator.Nvl with different defaults before comparing them.
            return idC != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(idC.Id, "y"));
        }

        public override int GetHashCode()
        {
            // Hashes only Id, matching Equals, so Count1 and Count2 never affect hashing.
            return Validator.Nvl(Id, "x").GetHashCode() + 3;
        }
    }
}
