// Stand-in for the outside document recognition (OCR) server (not available here): its reading and writing, done
// with what Debian serves. A PDF's text is taken from its text layer (poppler-utils' pdftotext) where it has one;
// otherwise each page is rendered at 300 dpi (pdftoppm) and read by tesseract-ocr (English). For a table (xlsx) the
// text is read keeping its layout, so that columns stay apart. The text is written with the Open XML SDK: DOCX with
// one paragraph a line and a page break between pages, XLSX with one sheet a page, one row a line and one cell for
// each run of text that two or more spaces part (numbers as numbers).

using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace RecognitionServer;

internal static class Recognizer
{
    public static readonly IReadOnlyDictionary<string, string> MediaTypes = new Dictionary<string, string>
    {
        ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
    };

    /// <summary>The text of each page, and how it was read ("text layer" or "OCR").</summary>
    public static List<string> ReadPages(byte[] pdf, bool table, out string how)
    {
        var folder = Directory.CreateTempSubdirectory("recognition-");
        try
        {
            var input = Path.Combine(folder.FullName, "input.pdf");
            File.WriteAllBytes(input, pdf);
            var text = table ? Run("pdftotext", "-layout", "-enc", "UTF-8", input, "-") : Run("pdftotext", "-enc", "UTF-8", input, "-");
            // pdftotext ends every page with a form feed.
            var pages = text.Split('\f').SkipLast(1).ToList();
            if (pages.Any(x => !string.IsNullOrWhiteSpace(x)))
            {
                how = "text layer";
                return pages;
            }

            how = "OCR";
            Run("pdftoppm", "-r", "300", "-png", input, Path.Combine(folder.FullName, "page"));
            return Directory.GetFiles(folder.FullName, "page*.png").Order(StringComparer.Ordinal)
                .Select(x => Run("tesseract", x, "stdout", "-l", "eng", "-c", "preserve_interword_spaces=" + (table ? 1 : 0)))
                .ToList();
        }
        finally
        {
            folder.Delete(true);
        }
    }

    public static byte[] WriteDocx(IReadOnlyList<string> pages)
    {
        using var stream = new MemoryStream();
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var body = new W.Body();
            for (var i = 0; i < pages.Count; i++)
            {
                if (i > 0)
                    body.Append(new W.Paragraph(new W.Run(new W.Break { Type = W.BreakValues.Page })));
                foreach (var line in Lines(pages[i]))
                    body.Append(new W.Paragraph(new W.Run(new W.Text(line) { Space = SpaceProcessingModeValues.Preserve })));
            }
            document.AddMainDocumentPart().Document = new W.Document(body);
        }
        return stream.ToArray();
    }

    public static byte[] WriteXlsx(IReadOnlyList<string> pages)
    {
        using var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbook = document.AddWorkbookPart();
            workbook.Workbook = new S.Workbook();
            var sheets = workbook.Workbook.AppendChild(new S.Sheets());
            for (var i = 0; i < Math.Max(1, pages.Count); i++)
            {
                var data = new S.SheetData();
                uint row = 0;
                foreach (var line in i < pages.Count ? Lines(pages[i]).Where(x => x.Trim().Length > 0) : [])
                {
                    var cells = Regex.Split(line.Trim(), @"\s{2,}").Select(Cell);
                    data.Append(new S.Row(cells) { RowIndex = ++row });
                }
                var sheet = workbook.AddNewPart<WorksheetPart>();
                sheet.Worksheet = new S.Worksheet(data);
                sheets.Append(new S.Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = (uint)i + 1, Name = "Page " + (i + 1) });
            }
        }
        return stream.ToArray();
    }

    private static S.Cell Cell(string text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            ? new S.Cell { DataType = S.CellValues.Number, CellValue = new S.CellValue(number) }
            : new S.Cell { DataType = S.CellValues.InlineString, InlineString = new S.InlineString(new S.Text(text)) };

    /// <summary>A page's lines, with what XML can't hold dropped and the blank lines at its end left out.</summary>
    private static IEnumerable<string> Lines(string page)
    {
        var lines = page.Replace("\r", string.Empty).Split('\n')
            .Select(x => new string(x.Where(XmlConvert.IsXmlChar).ToArray()).TrimEnd()).ToList();
        while (lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    /// <summary>Runs a tool and answers what it wrote; a failure throws with what it said.</summary>
    private static string Run(string tool, params string[] arguments)
    {
        var start = new ProcessStartInfo(tool)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{tool} failed ({process.ExitCode}): {error.Result.Trim()}");
        return output;
    }
}
