namespace Zenlatro.Portal.Common.Entities.PeopleSync;

/// <summary>
/// Status row of a vectorized document: its id and partition, and the container holding the
/// status rows.
/// </summary>
public class DocumentStatusEntity
{
    public string Id { get; set; } = string.Empty;
    public string PartitionKey { get; set; } = string.Empty;
    public string ContainerName { get; set; } = string.Empty;
}
