/*
 * Quick launch choice; Off is 0, On 1, DefaultValue 2.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    public enum QuickLaunchOptions
    {
        Off,
        On,
        DefaultValue
    }
}
