// Stand-in for the outside document server (not available here): its converter, cut
// down to what can be done plainly. Sources read as text: txt, md, markdown, csv, xml, json (UTF-8), html, htm (tags
// dropped, paragraphs kept) and docx, docm, dotx (paragraph text through the Open XML SDK). Their text is written as
// pdf (PdfPig, A4 pages, DejaVu Sans when the system has it, else Helvetica with "?" for what it can't show), docx
// (one paragraph a line), html (one <p> a line) or txt/csv/md (UTF-8). Any other pair gives the source bytes back
// unchanged, to be served under the target extension, and says so (done = false).

using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace DocumentServer;

/// <summary>
/// Converts by reducing the source to a list of plain text lines in ReadLines, which gives null for
/// a source type it cannot read, and then writing those lines out in the target format. A null list
/// or an unknown target sends the source back with done false. Fonts, images, tables and page
/// layout are lost on the way, so a docx turned into pdf here shows only its paragraph text, unlike
/// the real document server, which keeps the layout.
/// </summary>
internal static class Converter
{
    private static readonly string[] FontFiles =
    {
        "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        "/usr/share/fonts/TTF/DejaVuSans.ttf"
    };

    /// <summary>The converted bytes; done is false when the source came back unchanged.</summary>
    public static byte[] Convert(byte[] source, string fileType, string outputType, out bool done)
    {
        done = true;
        if (fileType == outputType)
            return source;

        var lines = ReadLines(source, fileType);
        if (lines == null)
        {
            done = false;
            return source;
        }

        switch (outputType)
        {
            case "pdf":
                return WritePdf(lines);
            case "docx":
                return WriteDocx(lines);
            case "html":
            case "htm":
                return Encoding.UTF8.GetBytes("<!DOCTYPE html><html><body>"
                    + string.Concat(lines.Select(x => "<p>" + WebUtility.HtmlEncode(x) + "</p>")) + "</body></html>");
            case "txt":
            case "csv":
            case "md":
                return Encoding.UTF8.GetBytes(string.Join("\n", lines));
            default:
                done = false;
                return source;
        }
    }

    public static string ContentType(string extension) => extension switch
    {
        "pdf" => "application/pdf",
        "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        "pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        "txt" or "md" => "text/plain; charset=utf-8",
        "csv" => "text/csv; charset=utf-8",
        "html" or "htm" => "text/html; charset=utf-8",
        "png" => "image/png",
        "jpg" or "jpeg" => "image/jpeg",
        _ => "application/octet-stream"
    };

    private static List<string>? ReadLines(byte[] source, string fileType)
    {
        switch (fileType)
        {
            case "txt":
            case "md":
            case "markdown":
            case "csv":
            case "xml":
            case "json":
                return SplitLines(Decode(source));
            case "html":
            case "htm":
                var html = Regex.Replace(Decode(source), @"<(script|style)[^>]*>.*?</\1>", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                html = Regex.Replace(html, @"<(br|/p|/div|/h[1-6]|/li|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
                return SplitLines(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty)));
            case "docx":
            case "docm":
            case "dotx":
                using (var stream = new MemoryStream(source))
                using (var document = WordprocessingDocument.Open(stream, false))
                {
                    var body = document.MainDocumentPart?.Document?.Body;
                    return body == null ? new List<string>() : body.Descendants<Paragraph>().Select(x => x.InnerText).ToList();
                }
            default:
                return null;
        }
    }

    private static string Decode(byte[] source)
    {
        using var reader = new StreamReader(new MemoryStream(source), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }

    private static List<string> SplitLines(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(x => x.Replace("\t", "    ")).ToList();

    private static byte[] WritePdf(List<string> lines)
    {
        const double fontSize = 10, leading = 14, margin = 50;
        const int charsPerLine = 85;
        var builder = new PdfDocumentBuilder();
        var fontFile = FontFiles.FirstOrDefault(File.Exists);
        var font = fontFile != null
            ? builder.AddTrueTypeFont(File.ReadAllBytes(fontFile))
            : builder.AddStandard14Font(Standard14Font.Helvetica);

        var wrapped = lines.SelectMany(line => line.Length == 0
            ? new[] { string.Empty }
            : Enumerable.Range(0, (line.Length + charsPerLine - 1) / charsPerLine)
                .Select(i => line.Substring(i * charsPerLine, Math.Min(charsPerLine, line.Length - i * charsPerLine))));

        PdfPageBuilder page = builder.AddPage(PageSize.A4);
        var y = page.PageSize.Height - margin;
        foreach (var line in wrapped)
        {
            if (y < margin)
            {
                page = builder.AddPage(PageSize.A4);
                y = page.PageSize.Height - margin;
            }

            var text = fontFile != null ? line : new string(line.Select(c => c is >= ' ' and <= '~' or >= '\u00A0' and <= '\u00FF' ? c : '?').ToArray());
            if (text.Length > 0)
                page.AddText(text, fontSize, new PdfPoint(margin, y), font);
            y -= leading;
        }

        return builder.Build();
    }

    private static byte[] WriteDocx(List<string> lines)
    {
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            main.Document = new Document(new Body(lines.Select(x =>
                new Paragraph(new Run(new Text(x) { Space = SpaceProcessingModeValues.Preserve })))));
            main.Document.Save();
        }

        return stream.ToArray();
    }
}
