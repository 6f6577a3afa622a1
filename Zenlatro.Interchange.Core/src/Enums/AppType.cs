/*
 * Application kinds, numbered from zero: Author, File, Slider, QuickLinks, Curated.
 */
namespace Zenlatro.Interchange.Core.Enums
{
    /// <summary>
    /// Application Type
    /// </summary>
    public enum AppType
    {
        Author,
        File,
        Slider,
        QuickLinks,
        Curated
    }
}
