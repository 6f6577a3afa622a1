/*
 * Lists what a stored entity must expose: partition key, type code, id, ttl and a settable
 * DbStatus.
 */
using Zenlatro.Common.Entities.ActivityStreams;

namespace Zenlatro.Common.Interfaces.ActivityStreams
{
    public interface ICosmosEntity
    {
        string PartitionKey { get; }

        string EntityType { get; }

        string id { get; }
        long ttl { get; }
        DbStatus DbStatus { get; set; }
    }
}
