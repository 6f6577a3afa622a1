/*
 * Mapping kinds numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums
{
    public enum FieldMappingType
    {
        Type,
        Field,
        List
    }
}
