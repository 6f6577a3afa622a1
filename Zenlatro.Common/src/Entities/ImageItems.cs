/*
 * Plain data holder for an image list entry and its checked state.
 */
namespace Zenlatro.Common.Entities
{
    public class ImageItems
    {
        public string FileLeafRef { get; set; }
        public string ID { get; set; }
        public bool Checked { get; set; }
    }
}
