/*
 * Refiner value kinds numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums
{
    public enum RefinerType
    {
        Text,
        DateTime,
        Bool
    }
}
