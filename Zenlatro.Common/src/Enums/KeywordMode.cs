/*
 * Keyword combination modes numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums
{
    public enum KeywordMode
    {
        ImplicitAnd,
        ImplicitOr,
        And,
        Or,
        OrAnd,
        ExplicitOr
    }
}
