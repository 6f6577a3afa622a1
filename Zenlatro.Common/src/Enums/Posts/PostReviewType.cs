/*
 * Byte-sized review kinds, Add at 1 and Concern at 2.
 */
namespace Zenlatro.Common.Enums.Posts
{
    public enum PostReviewType : byte
    {
        Add = 1,
        Concern,
    }
}
