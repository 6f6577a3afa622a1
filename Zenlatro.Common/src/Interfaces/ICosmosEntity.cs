/*
 * Read-only members that let an entity be stored as a Cosmos DB document.
 */
namespace Zenlatro.Common.Interfaces
{
    public interface ICosmosEntity
    {
        string PartitionKey { get; }

        string EntityType { get; }

        /// <summary>
        /// Cosmos db property.
        /// </summary>
        string id { get; }

        long ttl { get; }
    }
}
