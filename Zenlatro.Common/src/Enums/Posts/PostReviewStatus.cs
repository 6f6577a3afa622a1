/*
 * Byte-sized review states numbered from 1, so zero matches none.
 */
namespace Zenlatro.Common.Enums.Posts
{

    public enum PostReviewStatus : byte
    {
        Reported = 1,
        Pending,
        Approved,
        Rejected
    }
}
