/*
 * Defines the table row that records one machine's hosting inventory. The partition key takes the
 * first constructor argument, the row key the second, and the properties hold host and site
 * details.
 */
using Microsoft.Azure.Cosmos.Table;

namespace Zenlatro.Backup.Entities
{
    public class VmEntity : TableEntity
    {
        /// <summary>
        /// SaveVmDetails passes the machine name and a key built from the site name and assembly
        /// version.
        /// </summary>
        public VmEntity(string vmname, string subid)
        {
            PartitionKey = vmname;
            RowKey = subid;
        }

        public VmEntity() { }

        public string OSInformation { get; set; }
        public string RAMinstalled { get; set; }
        public string IISVersion { get; set; }
        public string Iiswebsite { get; set; }
        public int Websitecount { get; set; }
        public int CPU { get; set; }

        public string AssemblyVersion { get; set; }
        public string Type { get; set; }

    }
}
