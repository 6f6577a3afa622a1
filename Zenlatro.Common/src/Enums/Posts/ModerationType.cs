/*
 * Byte-sized moderation timing; None is zero, Before 1, After 2.
 */
namespace Zenlatro.Common.Enums.Posts
{
    public enum ModerationType : byte
    {
        None = 0,
        Before,
        After
    }
}
