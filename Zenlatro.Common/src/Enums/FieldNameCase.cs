/*
 * Field name casing, with Mixed at zero as the default.
 */
namespace Zenlatro.Common.Enums
{
    public enum FieldNameCase
    {
        Mixed,
        Lower,
        Upper
    }
}
