/*
 * Contract for turning a stream or raw text into DocumentChunk results, with caller-supplied
 * properties or a tenant id.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Zenlatro.Ai.Common.Interfaces;

public interface IEmbedding
{
    Task<List<DocumentChunk>> GetChunksAsync(string url, Stream stream, Dictionary<string, string> properties);
    Task<DocumentChunk> GetTextChunksAsync(string text, string tenantId);
    string[] GetAzureDocumentIntelligence();
}
