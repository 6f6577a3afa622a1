/*
 * Carries one document through vector processing: the queue operation, the AI assets storage
 * account and container, blob paths, tenant, extracted text, properties and metadata, its status
 * entity and its chunks. Collections and Entity start non-null, and IsValidDocument starts true.
 */
using Zenlatro.Portal.Common.Entities.PeopleSync;
using Zenlatro.Ai.Common.Interfaces;
using Zenlatro.Portal.Common.Enums;

namespace Zenlatro.Portal.Common.Entities;

public class DocumentVectorProcessInput
{
    public DocumentQueueType Operation { get; set; }
    public string AiAssetsStorageAccount { get; set; } = string.Empty;
    public string AiAssetsStorageContainer { get; set; }= string.Empty;
    public string BlobPathWithContainer { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string Properties { get; set; } = string.Empty;
    public Dictionary<string, string> MetaData { get; set; } = new Dictionary<string, string>(); 
    public string BlobAbsolutePath { get; set; } = string.Empty;
    public DocumentStatusEntity Entity { get; set; } = new DocumentStatusEntity();
    public List<DocumentChunk> Chunks { get; set; }= new List<DocumentChunk>();
    public bool IsValidDocument { get; set; } = true;
}
