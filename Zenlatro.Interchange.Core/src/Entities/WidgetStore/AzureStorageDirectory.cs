/*
 * Cloud directory implementation holding a name, a storage URI and string metadata. Metadata
 * starts null until it is assigned.
 */
using Zenlatro.Interchange.Core.Interfaces;
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities.WidgetStore
{
    public class AzureStorageDirectory : ICloudDirectory
    {
        public string Name { get; set; }
        public string StorageUri { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
    }
}
