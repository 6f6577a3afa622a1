using Zenlatro.Common.Entities.Rest;
using System;

namespace Zenlatro.Common.Entities
{
    /// <summary>This implies that an id was referenced a number of times. It is not a global measure
    /// of total # of references</summary>
    public class IdCount : IComparable<IdCount>
    {
        public string Id { get; set; }

        /// <summary>The value of the count</summary>
        public uint Total { get; set; }

        /// <summary>
        /// Ordering uses Total while equality uses Id, so CompareTo returning 0 does not mean
        /// Equals is true.
        /// </summary>
        public int CompareTo(IdCount other)
        {
            if (other == null)
            {
                return 1;
            }

            return Total.CompareTo(other.Total);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is IdCount))
            {
                return false;
            }

            return Equals((IdCount)obj);
        }

        public bool Equals(IdCount idC)
        {
            return idC != null && Validator.Nvl(Id, "x").Equals(Validator.Nvl(idC.Id, "y"));
        }

        public override int GetHashCode()
        {
            // The hash depends on Id only, which keeps it consistent with Equals.
            return Validator.Nvl(Id, "x").GetHashCode() + 3;
        }
    }
}
