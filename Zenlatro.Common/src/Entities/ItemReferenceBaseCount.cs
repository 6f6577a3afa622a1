using System;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// This implies that an item was referenced a number of times in a search result set. It is not a global measure
    /// of total # of references.
    /// </summary>
    public class ItemReferenceBaseCount : IComparable<ItemReferenceBaseCount>
    {
        /// <summary>The item that this count is for</summary>
        public ItemReferenceBase Item { get; set; }

        /// <summary>The value of the count</summary>
        public uint Total { get; set; }

        /// <summary>A possible qualifier to this count value</summary>
        public string CountOf { get; set; }


        /// <summary>
        /// Orders by Total only, so items with equal counts compare as 0 whatever their Item; a
        /// null other sorts first.
        /// </summary>
        public int CompareTo(ItemReferenceBaseCount other)
        {
            if (other == null)
            {
                return 1;
            }

            return Total.CompareTo(other.Total);
        }
    }
}
