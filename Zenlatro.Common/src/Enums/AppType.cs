/*
 * App kinds numbered from zero in declared order.
 */
namespace Zenlatro.Common.Enums
{
    public enum AppType
    {
        Author,
        File,
        Slider,
        QuickLinks,
        Curated,
        ImageGallery
    }
}
