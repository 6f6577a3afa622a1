/*
 * Builds small PDF, Word, PowerPoint and plain text documents in memory for the embedding example,
 * so the example needs no files on disk. Every method returns a stream positioned at its start,
 * ready for a parser to read.
 */
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using A = DocumentFormat.OpenXml.Drawing;

/// <summary>
/// Small documents of each kind, made in code: one page, slide or paragraph per string; '\n' splits lines.
/// </summary>
public static class SampleFiles
{
    public static MemoryStream Pdf(params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            // An A4 page is about 842 points tall, so the text starts near the top. Each line
            // moves 20 points down, giving 800, 780 and 760 for three lines, with no wrapping and
            // no page break.
            double y = 800;
            foreach (var line in text.Split('\n'))
            {
                page.AddText(line, 12, new PdfPoint(50, y), font);
                y -= 20;
            }
        }
        // Build returns the finished PDF bytes, and the new stream starts at position 0.
        return new MemoryStream(builder.Build());
    }

    public static MemoryStream Word(params string[] paragraphs)
    {
        var stream = new MemoryStream();
        // The package is written to the stream when the document is disposed, so Position is reset
        // only after the using block ends.
        using (var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(paragraphs.Select(p => new W.Paragraph(new W.Run(new W.Text(p))))));
        }
        stream.Position = 0;
        return stream;
    }

    public static MemoryStream PowerPoint(params string[] slides)
    {
        var stream = new MemoryStream();
        using (var doc = PresentationDocument.Create(stream, PresentationDocumentType.Presentation))
        {
            var presentationPart = doc.AddPresentationPart();
            presentationPart.Presentation = new Presentation(new SlideIdList());
            // Slide ids count up from 256, one per slide. Each SlideId entry links to its slide
            // part by relationship id.
            uint id = 256;
            foreach (var text in slides)
            {
                var body = new TextBody(new A.BodyProperties());
                body.Append(text.Split('\n').Select(l => new A.Paragraph(new A.Run(new A.Text(l)))));
                var slidePart = presentationPart.AddNewPart<SlidePart>();
                slidePart.Slide = new Slide(new CommonSlideData(new ShapeTree(new Shape(body))));
                presentationPart.Presentation.SlideIdList.Append(new SlideId { Id = id++, RelationshipId = presentationPart.GetIdOfPart(slidePart) });
            }
        }
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// The bytes are UTF-8 with no byte order mark, because GetBytes adds none.
    /// </summary>
    public static MemoryStream Text(string text) => new(Encoding.UTF8.GetBytes(text));
}
