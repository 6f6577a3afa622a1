using Zenlatro.Portal.Common.Enums;
using Newtonsoft.Json;

namespace Zenlatro.Portal.Common.Entities.PeopleSync;

[System.Serializable]
// ReSharper disable once InconsistentNaming
public class DocumentQueueData
{
    /// <summary>
    /// Gets or sets the file path.
    /// </summary>
    [JsonProperty("path")]
    public string BlobAbsolutePath { get; set; } = string.Empty;

    public DocumentQueueType Operation { get; set; }

    public string ContinuationToken { get; set; } = string.Empty;

    /// <summary>
    /// Starts as a new instance rather than null, so readers can use it without a null check.
    /// </summary>
    public DocumentStatusEntity Entity { get; set; } = new();

    public DocumentQueueType InterimStatus { get; set; }

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets tenant DNS configured in app manager blob
    /// </summary>
    public string TenantId { get; set; } = string.Empty;

    /// <summary>
    /// property bag that can be used as needed by operations
    /// </summary>
    public object? Properties { get; set; }
}
