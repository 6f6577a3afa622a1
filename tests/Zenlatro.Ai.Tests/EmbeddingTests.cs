using System.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Zenlatro.Ai.Tests;

public class EmbeddingTests(AiServicesFixture services) : IClassFixture<AiServicesFixture>
{
    /// <summary>
    /// The expected chunks show only the meta_source entry, written as "meta_source: test" on the
    /// first line; the title entry never appears in the content.
    /// </summary>
    private static readonly Dictionary<string, string> Properties = new() { ["meta_source"] = "test", ["title"] = "not metadata" };

    /// <summary>
    /// The Where drops null settings, so with documentIntelligence false no Extensions keys exist
    /// at all; the chunk sizes of 2 make three lines or paragraphs split into two chunks.
    /// </summary>
    private Embedding.Embedding NewEmbedding(bool documentIntelligence = true, bool enabled = false) =>
        new(NullLogger.Instance, new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["EmbeddingConfiguration:TextEmbeddingType"] = "EmbeddingConfiguration:AzureOpenAiEmbedding",
            ["EmbeddingConfiguration:ChunkSize:ParagraphsPerPage"] = "2",
            ["EmbeddingConfiguration:ChunkSize:LinesPerPage"] = "2",
            ["EmbeddingConfiguration:AzureOpenAiEmbedding:Endpoint"] = services.Endpoint,
            ["EmbeddingConfiguration:AzureOpenAiEmbedding:ApiKey"] = "local",
            ["EmbeddingConfiguration:AzureOpenAiEmbedding:EmbeddingModel"] = "text-embedding-ada-002",
            ["EmbeddingConfiguration:AzureDocumentIntelligence:Enabled"] = enabled.ToString(),
            ["EmbeddingConfiguration:AzureDocumentIntelligence:Extensions:0"] = documentIntelligence ? "pdf" : null,
            ["EmbeddingConfiguration:AzureDocumentIntelligence:Extensions:1"] = documentIntelligence ? "txt" : null,
            ["EmbeddingConfiguration:AzureDocumentIntelligence:Endpoint"] = services.Endpoint,
            ["EmbeddingConfiguration:AzureDocumentIntelligence:ApiKey"] = "local",
        }.Where(setting => setting.Value != null)).Build());

    /// <summary>
    /// The expected value lists the trimmed chunk contents joined by "|": two items per chunk gives
    /// "One\nTwo" and "Three"; the pptx case is expected without the metadata line and with a
    /// trailing newline after each slide's text.
    /// </summary>
    [Theory]
    [InlineData("t1/s1/e1/a.pdf", "meta_source: test\nOne\nTwo|meta_source: test\nThree")]
    [InlineData("t1/s1/e1/a.docx", "meta_source: test\nOne\nTwo|meta_source: test\nThree")]
    [InlineData("t1/s1/e1/a.pptx", "One\nTwo\n|Three\n")]
    [InlineData("t1/s1/e1/a.txt", "meta_source: test\nOne\nTwo|meta_source: test\nThree")]
    public async Task ChunksAndEmbedsDocumentRoutedByExtension(string path, string expected)
    {
        var file = Path.GetExtension(path) switch
        {
            ".pdf" => SampleFiles.Pdf("One\nTwo", "Three"),
            ".docx" => SampleFiles.Word("One", "Two", "Three"),
            ".pptx" => SampleFiles.PowerPoint("One\nTwo", "Three"),
            _ => SampleFiles.Text("One\nTwo\nThree"),
        };

        // The path "t1/s1/e1/a.pdf" is expected to produce tenant "t1", site "s1", entity "e1" and
        // title "a.pdf" on every chunk.
        var chunks = await NewEmbedding().GetChunksAsync(path, file, Properties);

        Assert.Equal(expected, string.Join("|", chunks.Select(c => c.Content.Trim(' '))));
        // Chunk ids are expected to start at 1 and run in order.
        Assert.Equal([1, 2], chunks.Select(c => c.ChunkId));
        Assert.All(chunks, c => Assert.Equal(("t1", "s1", "e1", "a" + Path.GetExtension(path), 1536), (c.TenantId, c.SiteId, c.EntityId, c.Title, c.ContentVector.Length)));
        Assert.NotEqual(chunks[0].ContentVector, chunks[1].ContentVector);
    }

    [Fact]
    public async Task EmbedsPlainTextAsOneChunk()
    {
        // A plain string is expected to become a single chunk with id 1, its content unchanged.
        var chunk = await NewEmbedding().GetTextChunksAsync("Ada Lovelace, engineer", "t1");

        Assert.Equal(("t1", 1, "Ada Lovelace, engineer", 1536), (chunk.TenantId, chunk.ChunkId, chunk.Content, chunk.ContentVector.Length));
    }

    [Fact]
    public async Task EnabledDocumentIntelligenceTakesListedExtensionsAndWantsHttps()
    {
        var embedding = NewEmbedding(enabled: true);

        await Assert.ThrowsAsync<ArgumentException>(() => embedding.GetChunksAsync("t1/s1/e1/a.pdf", SampleFiles.Pdf("One"), Properties));
        Assert.Single(await embedding.GetChunksAsync("t1/s1/e1/a.txt", SampleFiles.Text("One"), Properties));
    }

    [Fact]
    public async Task RefusesUnconfiguredAndUnsupportedFiles()
    {
        // With no extensions configured, a txt file raises a configuration error, while an xlsx
        // file is refused as unsupported even when the default settings are used.
        await Assert.ThrowsAsync<ConfigurationErrorsException>(() => NewEmbedding(documentIntelligence: false).GetChunksAsync("t1/a.txt", SampleFiles.Text("One"), Properties));
        await Assert.ThrowsAsync<NotSupportedException>(() => NewEmbedding().GetChunksAsync("t1/a.xlsx", SampleFiles.Text("One"), Properties));
    }
}
