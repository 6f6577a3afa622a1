/*
 * Property value kinds, with None at zero as the default.
 */
namespace Zenlatro.Common.Enums
{
    public enum PropertyType
    {
        None,
        Text,
        Numeric,
        DateTime,
        Boolean,
        Double
    }
}
