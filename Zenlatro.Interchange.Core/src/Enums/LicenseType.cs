/*
 * License kinds; Trial is 0, so an unset value means Trial.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    public enum LicenseType
    {
        Trial,
        Standard
    }
}
