// Example: chunks and embeds a small PDF, Word, PowerPoint and text file with Zenlatro.Ai.Embedding, routed by extension,
// against the embeddings stand-in (stubs/AiServices) named in appsettings.json.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Zenlatro.Ai.Embedding;

// appsettings.json is read from the build output folder, so it must be copied there when the
// project builds.
var configuration = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();
var embedding = new Embedding(NullLogger.Instance, configuration);
// The same two properties go with every file, so the printed chunks show how each key is treated.
var properties = new Dictionary<string, string> { ["meta_source"] = "example", ["title"] = "not metadata" };

// Each path has the form tenant/site/entity/file. The TenantId, SiteId and EntityId printed for
// each chunk show what Embedding takes from the path.
var files = new (string Path, Stream Stream)[]
{
    ("tenant1/site1/entity1/handbook.pdf", SampleFiles.Pdf("Employee handbook\nWelcome aboard.", "Holidays\nTwenty five days a year.")),
    ("tenant1/site1/entity2/policy.docx", SampleFiles.Word("Travel policy", "Book trains over flights.", "Expenses are paid monthly.")),
    ("tenant1/site1/entity3/roadmap.pptx", SampleFiles.PowerPoint("Roadmap 2025\nQ1: search", "Q2: assistants")),
    ("tenant1/site1/entity4/notes.txt", SampleFiles.Text("line one\nline two\nline three")),
};

foreach (var (path, stream) in files)
{
    // Each stream is read once here and is neither rewound nor disposed.
    var chunks = await embedding.GetChunksAsync(path, stream, properties);
    Console.WriteLine($"{path}: {chunks.Count} chunk(s)");
    foreach (var chunk in chunks)
    {
        Console.WriteLine($"  #{chunk.ChunkId} tenant={chunk.TenantId} site={chunk.SiteId} entity={chunk.EntityId} title={chunk.Title} vector={chunk.ContentVector.Length}");
        // Line endings become " | " so that each chunk prints on one line.
        Console.WriteLine($"     {chunk.Content.Trim().ReplaceLineEndings(" | ")}");
    }
}

// Embeds a single string for one tenant, with no file path, and returns one chunk rather than a
// list.
var textChunk = await embedding.GetTextChunksAsync("Ada Lovelace, principal engineer, London", "tenant1");
Console.WriteLine($"text: \"{textChunk.Content}\" vector={textChunk.ContentVector.Length}");
