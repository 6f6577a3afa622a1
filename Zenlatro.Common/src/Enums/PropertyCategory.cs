/*
 * Property categories, with Generic at zero as the default.
 */
namespace Zenlatro.Common.Enums
{
    public enum PropertyCategory
    {
        Generic,
        None
    }
}
