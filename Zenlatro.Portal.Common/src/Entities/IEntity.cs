/*
 * Table entities that compute their own PartitionKey and RowKey, so the properties the keys read
 * must be set first.
 */
using Azure;
using Azure.Data.Tables;

namespace Zenlatro.Portal.Common.Entities;

public interface IEntity
{
    void AssignRowKey();

    void AssignPartitionKey();
}
