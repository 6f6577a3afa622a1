/*
 * Conflict policies, with None at zero and explicit values 1 to 3.
 */
namespace Zenlatro.Common.Enums
{
    public enum ConflictPolicy
    {
        None = 0,
        SourceWins = 1,
        TargetWins = 2,
        ServerWins = 3
    }
}
