/*
 * Maps a file extension to accepted MIME values and a content type.
 */
namespace Zenlatro.Common.Entities
{
    public class MimeCheck
    {
        public string FileExtension { get; set; }
        public string [] MimeValues { get; set; }
        public string ContentType { get; set; }
    }
}
