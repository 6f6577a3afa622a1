/*
 * Holds one reaction type and an unsigned total for it.
 */
namespace Zenlatro.Common.Entities.Reactions
{
    public class ReactionCount
    {
        public ReactionType ReactionType { get; set; }
        public uint Total { get; set; }
    }
}
