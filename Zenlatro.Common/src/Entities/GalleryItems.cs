/*
 * Plain data holder pairing an ID with an image value.
 */
namespace Zenlatro.Common.Entities
{
    public class GalleryItems
    {
        public string ID { get; set; }
        public string Image { get; set; }
    }
}
