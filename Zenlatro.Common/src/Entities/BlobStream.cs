using System.IO;

namespace Zenlatro.Common.Entities
{
    /// <summary>
    /// A downloaded blob's content.
    /// </summary>
    public class BlobStream
    {
        public Stream Content { get; set; }
    }
}
