/*
 * Collects IdCount entries and keeps roughly the n highest, ordering them with IdCount's own
 * comparison reversed. Entries pile up until the buffer reaches max, which is at least 200 or
 * twice n; then it is sorted and cut to n, and threshold becomes the Total of the last kept entry,
 * so later entries must exceed it.
 */
namespace Zenlatro.Common.Entities
{
    public class TopIdCounts
    {
        private uint threshold;
        private readonly System.Collections.Generic.List<IdCount> counts = new System.Collections.Generic.List<IdCount>();
        private readonly int limit = 10;
        private readonly int max = 200;

        public TopIdCounts(uint n)
        {
            limit = (int)n;
            max = System.Math.Max(limit * 2, 200);
        }

        public bool AddCount(IdCount idc)
        {
            if (idc == null || idc.Total == 0)
                return false;

            if (counts.Count >= max)
            {
                CompressCounts();
                threshold = counts[limit - 1].Total;
            }

            if (idc.Total > threshold)
            {
                counts.Add(idc);
                return true;
            }

            return false;
        }

        private void CompressCounts()
        {
            counts.Sort((a, b) => b.CompareTo(a));
            if (counts.Count > limit)
                counts.RemoveRange(limit, counts.Count - limit);
        }

        public System.Collections.Generic.List<IdCount> GetTopIdCounts()
        {
            if (counts.Count == 0)
                return new System.Collections.Generic.List<IdCount>();

            // Compacts the buffer in place and returns a copy, so callers cannot alter it.
            CompressCounts();
            return new System.Collections.Generic.List<IdCount>(counts);
        }
    }
}
