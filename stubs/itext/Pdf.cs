// Stand-in for itext7's kernel (not served): the PdfReader/PdfDocument/PdfTextExtractor members the code calls, handing on to PdfPig.
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace iText.Kernel.Pdf
{
    public class PdfReader : IDisposable
    {
        internal Stream Source { get; }
        private readonly bool _ownsSource;

        public PdfReader(string filename)
        {
            Source = File.OpenRead(filename);
            _ownsSource = true;
        }

        public PdfReader(Stream inputStream)
        {
            Source = inputStream;
        }

        public void Dispose()
        {
            if (_ownsSource) Source.Dispose();
        }
    }

    public class PdfDocument : IDisposable
    {
        private readonly UglyToad.PdfPig.PdfDocument _document;

        public PdfDocument(PdfReader reader)
        {
            _document = UglyToad.PdfPig.PdfDocument.Open(reader.Source);
        }

        public int GetNumberOfPages() => _document.NumberOfPages;

        /// <summary>Pages are numbered from 1.</summary>
        public PdfPage GetPage(int pageNum) => new PdfPage(_document.GetPage(pageNum));

        public void Dispose() => _document.Dispose();
    }

    public class PdfPage
    {
        internal UglyToad.PdfPig.Content.Page Page { get; }

        internal PdfPage(UglyToad.PdfPig.Content.Page page) => Page = page;
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public static class PdfTextExtractor
    {
        /// <summary>The page's text in reading order, one line per text line.</summary>
        public static string GetTextFromPage(iText.Kernel.Pdf.PdfPage page) => ContentOrderTextExtractor.GetText(page.Page);
    }
}
