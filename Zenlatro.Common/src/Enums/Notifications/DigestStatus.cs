/*
 * Byte-sized digest settings; Off and Daily take 0 and 1, Weekly is 7.
 */
namespace Zenlatro.Common.Enums.Notifications
{
    public enum DigestStatus : byte
    {
        Off,
        Daily,
        Weekly = 7
    }
}
