/*
 * Content kinds numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums
{
    public enum ContentTypes
    {
        User,
        Document,
        Site,
        Tag
    }
}
