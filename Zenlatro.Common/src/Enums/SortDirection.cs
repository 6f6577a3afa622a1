/*
 * Sort order, with Ascending at zero as the default.
 */
namespace Zenlatro.Common.Enums
{
    public enum SortDirection
    {
        Ascending = 0,
        Descending
    }
}
