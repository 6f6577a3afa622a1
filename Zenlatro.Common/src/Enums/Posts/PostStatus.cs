/*
 * Byte-sized post states from 1 to 4, so zero matches none.
 */
namespace Zenlatro.Common.Enums.Posts
{
    public enum PostStatus : byte
    {
        WaitingModeration = 1,
        FlaggedForReview,
        InReview,
        Active
    }
}
