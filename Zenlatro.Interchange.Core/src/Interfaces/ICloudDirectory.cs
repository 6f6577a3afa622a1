/*
 * Describes a storage directory by its name, storage URI and string metadata pairs.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Interfaces
{
    public interface ICloudDirectory
    {
        string Name { get; set; }
        string StorageUri { get; set; }
        Dictionary<string, string> Metadata { get; set; }
    }
}
