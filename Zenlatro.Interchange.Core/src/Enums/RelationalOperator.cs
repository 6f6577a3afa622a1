/*
 * A relational operator enum with a single value, Equals.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    public enum RelationalOperator
    {
        Equals
    }
}
