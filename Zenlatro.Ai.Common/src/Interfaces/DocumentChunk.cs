namespace Zenlatro.Ai.Common.Interfaces;

/// <summary>
/// One chunk of a document (a page, slide or group of paragraphs/lines) with its embedding vector.
/// </summary>
public class DocumentChunk
{
    public DocumentChunk(string tenantId, string docTitle, string docPath, int page, string contents, float[] contentVector, string siteId, string entityId)
    {
        TenantId = tenantId;
        Title = docTitle;
        ParentId = docPath;
        ChunkId = page;
        Content = contents;
        ContentVector = contentVector;
        SiteId = siteId;
        EntityId = entityId;
    }

    public string TenantId { get; set; }
    public string Title { get; set; }
    public string ParentId { get; set; }
    public int ChunkId { get; set; }
    public string Content { get; set; }
    public float[] ContentVector { get; set; }
    public string SiteId { get; set; }
    public string EntityId { get; set; }
}
