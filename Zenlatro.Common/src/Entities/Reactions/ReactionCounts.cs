/*
 * Groups per-type reaction totals for one item id, with request flags and the user's reaction type
 * id.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Reactions
{
    public class ReactionCounts
    {
        public string ItemId { get; set; }
        public bool IncludeZeroCounts { get; set; }
        public bool IncludeItemChildren { get; set; }
        public string UserReactionTypeId { get; set; }
        /// <summary>
        /// Null until assigned, since no constructor creates it.
        /// </summary>
        public List<ReactionCount> CountsByType { get; set; }
    }
}
