/*
 * Joins conditions: And is 0, the default, and Or is 1.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    public enum ConditionalOperator
    {
        And,
        Or
    }
}
