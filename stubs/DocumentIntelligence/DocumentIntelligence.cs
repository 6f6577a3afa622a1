// Stand-in for Azure.AI.DocumentIntelligence (not served): the client and result members the code calls, handing on to Azure.AI.FormRecognizer.
using FR = Azure.AI.FormRecognizer.DocumentAnalysis;

namespace Azure.AI.DocumentIntelligence;

public class DocumentIntelligenceClient
{
    private readonly FR.DocumentAnalysisClient _client;

    public DocumentIntelligenceClient(Uri endpoint, AzureKeyCredential credential)
    {
        _client = new FR.DocumentAnalysisClient(endpoint, credential);
    }

    public virtual async Task<Operation<AnalyzeResult>> AnalyzeDocumentAsync(WaitUntil waitUntil, AnalyzeDocumentOptions options, CancellationToken cancellationToken = default)
    {
        var operation = await _client.AnalyzeDocumentAsync(waitUntil, options.ModelId, options.BytesSource.ToStream(), cancellationToken: cancellationToken);
        return new AnalyzeOperation(operation);
    }

    private class AnalyzeOperation(FR.AnalyzeDocumentOperation inner) : Operation<AnalyzeResult>
    {
        public override string Id => inner.Id;
        public override AnalyzeResult Value => new AnalyzeResult(inner.Value);
        public override bool HasValue => inner.HasValue;
        public override bool HasCompleted => inner.HasCompleted;
        public override Response GetRawResponse() => inner.GetRawResponse();
        public override Response UpdateStatus(CancellationToken cancellationToken = default) => inner.UpdateStatus(cancellationToken);
        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => inner.UpdateStatusAsync(cancellationToken);
    }
}

public class AnalyzeDocumentOptions(string modelId, BinaryData bytesSource)
{
    public string ModelId { get; } = modelId;
    public BinaryData BytesSource { get; } = bytesSource;
}

public class AnalyzeResult
{
    internal AnalyzeResult(FR.AnalyzeResult result)
    {
        Content = result.Content;
        Pages = result.Pages.Select(p => new DocumentPage(p)).ToList();
        // Role is the role's name as a string here, where the library's DocumentParagraph gives a
        // ParagraphRole value.
        Paragraphs = result.Paragraphs.Select(p => new DocumentParagraph(p.Role?.ToString(), p.Content)).ToList();
        Styles = result.Styles.Select(s => new DocumentStyle(s)).ToList();
        Tables = result.Tables.Select(t => new DocumentTable(t)).ToList();
    }

    public string Content { get; }
    public IReadOnlyList<DocumentPage> Pages { get; }
    public IReadOnlyList<DocumentParagraph> Paragraphs { get; }
    public IReadOnlyList<DocumentStyle> Styles { get; }
    public IReadOnlyList<DocumentTable> Tables { get; }
}

public class DocumentPage
{
    internal DocumentPage(FR.DocumentPage page)
    {
        PageNumber = page.PageNumber;
        Lines = page.Lines.Select(l => new DocumentLine(l.Content)).ToList();
        Words = page.Words;
        SelectionMarks = page.SelectionMarks;
    }

    public int PageNumber { get; }
    public IReadOnlyList<DocumentLine> Lines { get; }
    public IReadOnlyList<FR.DocumentWord> Words { get; }
    public IReadOnlyList<FR.DocumentSelectionMark> SelectionMarks { get; }
}

public record DocumentLine(string Content);

public record DocumentParagraph(string Role, string Content);

public record DocumentSpan(int Offset, int Length);

public class DocumentStyle
{
    internal DocumentStyle(FR.DocumentStyle style)
    {
        IsHandwritten = style.IsHandwritten;
        Confidence = style.Confidence;
        Spans = style.Spans.Select(s => new DocumentSpan(s.Index, s.Length)).ToList();
    }

    public bool? IsHandwritten { get; }
    public float Confidence { get; }
    public IReadOnlyList<DocumentSpan> Spans { get; }
}

public class DocumentTable
{
    internal DocumentTable(FR.DocumentTable table)
    {
        RowCount = table.RowCount;
        ColumnCount = table.ColumnCount;
        // Each cell keeps only its text; its row and column indexes and its kind, which the
        // library's cells carry, are not carried over.
        Cells = table.Cells.Select(c => new DocumentTableCell(c.Content)).ToList();
    }

    public int RowCount { get; }
    public int ColumnCount { get; }
    public IReadOnlyList<DocumentTableCell> Cells { get; }
}

public record DocumentTableCell(string Content);
