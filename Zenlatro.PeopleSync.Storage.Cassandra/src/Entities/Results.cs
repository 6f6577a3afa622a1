/*
 * Holds a row key and partition key pair as plain settable strings.
 */
namespace Zenlatro.PeopleSync.Storage.Cassandra.Entities
{
    class Results
    {
        public string RowKey { get; set; }
        public string PartitionKey { get; set; }
    }
}
