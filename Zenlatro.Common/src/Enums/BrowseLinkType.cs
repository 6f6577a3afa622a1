/*
 * Link kinds numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums
{
    public enum BrowseLinkType
    {
        LINK,
        IMAGE,
        VIDEO
    }
}
