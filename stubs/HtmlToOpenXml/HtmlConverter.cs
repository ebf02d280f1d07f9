// Stand-in for the outside library HtmlToOpenXml (not served by any package registry): the converter that turns
// HTML into WordprocessingML elements (paragraphs, headings, line breaks, bold/italic/underline/strike, links,
// lists, tables and embedded images), parsed with HtmlAgilityPack and built with DocumentFormat.OpenXml.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;
using HtmlToOpenXml.IO;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace HtmlToOpenXml;

/// <summary>
/// Converts HTML into Open XML elements of the given document part. The elements are returned, not inserted:
/// the caller appends them where it wants them (a body, a table cell).
/// </summary>
public class HtmlConverter
{
    private const long EmusPerPixel = 9525;
    /// <summary>Widest image in pixels (96 dpi): the text width of an A4 page with 2 cm margins, about 6.5 inches.</summary>
    private const int MaxImageWidthPixels = 624;
    private const int ListIndentTwips = 720;
    private const string LinkColor = "0563C1";

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);
    private static readonly Dictionary<string, string> HeadingSizes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["h1"] = "48", ["h2"] = "36", ["h3"] = "28", ["h4"] = "24", ["h5"] = "22", ["h6"] = "20"
    };
    private static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "section", "article", "header", "footer", "blockquote", "pre", "address", "center", "figure",
        "figcaption", "dt", "dd", "dl", "main", "nav", "aside"
    };
    private static readonly HashSet<string> SkippedTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "head", "script", "style", "title", "meta", "link", "noscript", "template"
    };

    private readonly MainDocumentPart _mainPart;
    private readonly IWebRequest _webRequest;

    public HtmlConverter(MainDocumentPart mainPart, IWebRequest webRequest = null)
    {
        _mainPart = mainPart ?? throw new ArgumentNullException(nameof(mainPart));
        _webRequest = webRequest;
    }

    /// <summary>What is done with &lt;img&gt; elements; images are embedded unless told otherwise.</summary>
    public ImageProcessingMode ImageProcessing { get; set; } = ImageProcessingMode.Embed;

    /// <summary>Converts <paramref name="html"/> into block elements (paragraphs and tables), in document order.</summary>
    public IList<OpenXmlCompositeElement> Parse(string html)
    {
        var result = new List<OpenXmlCompositeElement>();
        if (string.IsNullOrWhiteSpace(html))
            return result;

        var document = new HtmlDocument();
        document.LoadHtml(html);
        var root = document.DocumentNode.SelectSingleNode("//body") ?? document.DocumentNode;

        ConvertChildren(root, new Output(result), new RunStyle(), 0);
        return result;
    }

    private void ConvertChildren(HtmlNode node, Output output, RunStyle style, int listLevel)
    {
        foreach (var child in node.ChildNodes)
            ConvertNode(child, output, style, listLevel);
    }

    /// <summary>
    /// Formatting comes only from tag names in this stub: ConvertNode never reads the style or
    /// class attributes. HtmlToOpenXml, by contrast, applies inline CSS such as colours, fonts and
    /// text alignment.
    /// </summary>
    private void ConvertNode(HtmlNode node, Output output, RunStyle style, int listLevel)
    {
        if (node.NodeType == HtmlNodeType.Comment)
            return;
        if (node.NodeType == HtmlNodeType.Text)
        {
            AddText(((HtmlTextNode)node).Text, output, style, decode: true);
            return;
        }
        if (node.NodeType != HtmlNodeType.Element)
        {
            ConvertChildren(node, output, style, listLevel);
            return;
        }

        var name = node.Name.ToLowerInvariant();
        if (SkippedTags.Contains(name))
            return;

        switch (name)
        {
            case "br":
                output.Inline().AppendChild(new Run(style.CreateProperties(), new Break()));
                return;
            case "b":
            case "strong":
                ConvertChildren(node, output, style with { Bold = true }, listLevel);
                return;
            case "i":
            case "em":
            case "cite":
            case "dfn":
                ConvertChildren(node, output, style with { Italic = true }, listLevel);
                return;
            case "u":
            case "ins":
                ConvertChildren(node, output, style with { Underline = true }, listLevel);
                return;
            case "s":
            case "strike":
            case "del":
                ConvertChildren(node, output, style with { Strike = true }, listLevel);
                return;
            case "sup":
                ConvertChildren(node, output, style with { Position = VerticalPositionValues.Superscript }, listLevel);
                return;
            case "sub":
                ConvertChildren(node, output, style with { Position = VerticalPositionValues.Subscript }, listLevel);
                return;
            case "code":
            case "kbd":
            case "samp":
                ConvertChildren(node, output, style with { Monospace = true }, listLevel);
                return;
            case "a":
                ConvertLink(node, output, style, listLevel);
                return;
            case "img":
                AddImage(node, output, style);
                return;
            case "hr":
                output.Close();
                output.Add(new Paragraph(new ParagraphProperties(new ParagraphBorders(
                    new BottomBorder { Val = BorderValues.Single, Size = 6, Space = 1, Color = "auto" }))));
                return;
            case "ul":
            case "ol":
                ConvertList(node, output, style, listLevel, ordered: name == "ol");
                return;
            case "li":
                // A list item outside a list is a bulleted item of the current level.
                ConvertListItem(node, output, style, listLevel, "\u2022 ");
                return;
            case "table":
                output.Close();
                output.Add(ConvertTable(node, style));
                return;
        }

        // Headings get direct bold and a font size in half-points here (h1's "48" is 24 pt) and
        // use no paragraph style. HtmlToOpenXml instead gives headings Word's built-in Heading
        // paragraph styles.
        if (HeadingSizes.TryGetValue(name, out var headingSize))
        {
            ConvertBlock(node, output, style with { Bold = true, FontSize = headingSize }, listLevel, output.Indent);
            return;
        }
        if (name == "pre")
        {
            ConvertBlock(node, output, style with { Preformatted = true, Monospace = true }, listLevel, output.Indent);
            return;
        }
        if (name == "blockquote")
        {
            ConvertBlock(node, output, style, listLevel, output.Indent + ListIndentTwips);
            return;
        }
        if (BlockTags.Contains(name))
        {
            ConvertBlock(node, output, style, listLevel, output.Indent);
            return;
        }

        // Any other element (span, font, label, ...) is inline: its content keeps the current formatting.
        ConvertChildren(node, output, style, listLevel);
    }

    private void ConvertBlock(HtmlNode node, Output output, RunStyle style, int listLevel, int indent)
    {
        output.Close();
        var previousIndent = output.Indent;
        output.Indent = indent;
        output.Open();
        ConvertChildren(node, output, style, listLevel);
        output.Close();
        output.Indent = previousIndent;
    }

    private void ConvertList(HtmlNode node, Output output, RunStyle style, int listLevel, bool ordered)
    {
        output.Close();
        var number = ordered ? node.GetAttributeValue("start", 1) : 0;
        foreach (var child in node.ChildNodes)
        {
            if (child.NodeType == HtmlNodeType.Element && child.Name.Equals("li", StringComparison.OrdinalIgnoreCase))
            {
                ConvertListItem(child, output, style, listLevel + 1, ordered ? number++ + ". " : "\u2022 ");
            }
            else if (child.NodeType == HtmlNodeType.Element)
            {
                // Lists nested straight in a list, without an <li>, are one level deeper.
                ConvertNode(child, output, style, listLevel + 1);
            }
        }
        output.Close();
    }

    /// <summary>
    /// A list item becomes a plain paragraph with a hanging indent, and its marker ("• " or a
    /// counted "1. ") is a literal text run. HtmlToOpenXml instead builds Word numbering
    /// definitions, so in this stub Word does not treat the items as a list or renumber them.
    /// </summary>
    private void ConvertListItem(HtmlNode node, Output output, RunStyle style, int listLevel, string marker)
    {
        output.Close();
        var previousIndent = output.Indent;
        output.Indent = Math.Max(1, listLevel) * ListIndentTwips;
        output.Open(hanging: true);
        output.Inline().AppendChild(style.CreateRun(marker));
        ConvertChildren(node, output, style, listLevel);
        output.Close();
        output.Indent = previousIndent;
    }

    private void ConvertLink(HtmlNode node, Output output, RunStyle style, int listLevel)
    {
        var href = node.GetAttributeValue("href", string.Empty).Trim();
        if (!Uri.TryCreate(href, UriKind.Absolute, out var uri))
        {
            ConvertChildren(node, output, style, listLevel);
            return;
        }

        var relationship = _mainPart.AddHyperlinkRelationship(uri, true);
        var hyperlink = new Hyperlink { Id = relationship.Id, History = OnOffValue.FromBoolean(true) };
        output.Inline().AppendChild(hyperlink);
        output.Hyperlink = hyperlink;
        ConvertChildren(node, output, style with { Underline = true, Color = LinkColor }, listLevel);
        output.Hyperlink = null;
    }

    private Table ConvertTable(HtmlNode tableNode, RunStyle style)
    {
        var table = new Table(new TableProperties(
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 })));
        var grid = new TableGrid();
        table.AppendChild(grid);

        var columnCount = 0;
        foreach (var rowNode in GetRows(tableNode))
        {
            var row = new TableRow();
            var rowColumns = 0;
            foreach (var cellNode in rowNode.ChildNodes.Where(x => x.NodeType == HtmlNodeType.Element
                         && (x.Name.Equals("td", StringComparison.OrdinalIgnoreCase) || x.Name.Equals("th", StringComparison.OrdinalIgnoreCase))))
            {
                // Only colspan is read here and rowspan is ignored, so a cell that spans rows
                // pushes the following rows' cells out of line. HtmlToOpenXml merges such cells
                // vertically.
                var span = Math.Max(1, cellNode.GetAttributeValue("colspan", 1));
                rowColumns += span;

                var cellStyle = cellNode.Name.Equals("th", StringComparison.OrdinalIgnoreCase) ? style with { Bold = true } : style;
                var content = new List<OpenXmlCompositeElement>();
                ConvertChildren(cellNode, new Output(content), cellStyle, 0);
                // A cell must end with a paragraph.
                if (content.Count == 0 || content[^1] is not Paragraph)
                    content.Add(new Paragraph());

                var cell = new TableCell();
                if (span > 1)
                    cell.AppendChild(new TableCellProperties(new GridSpan { Val = span }));
                foreach (var element in content)
                    cell.AppendChild(element);
                row.AppendChild(cell);
            }

            if (rowColumns == 0)
                continue;
            columnCount = Math.Max(columnCount, rowColumns);
            table.AppendChild(row);
        }

        for (var i = 0; i < columnCount; i++)
            grid.AppendChild(new GridColumn());
        if (columnCount == 0)
        {
            // An empty HTML table still gives a valid (one cell) table.
            grid.AppendChild(new GridColumn());
            table.AppendChild(new TableRow(new TableCell(new Paragraph())));
        }

        return table;
    }

    private static IEnumerable<HtmlNode> GetRows(HtmlNode tableNode)
    {
        foreach (var child in tableNode.ChildNodes.Where(x => x.NodeType == HtmlNodeType.Element))
        {
            var name = child.Name.ToLowerInvariant();
            if (name == "tr")
            {
                yield return child;
            }
            else if (name is "thead" or "tbody" or "tfoot")
            {
                foreach (var row in child.ChildNodes.Where(x => x.NodeType == HtmlNodeType.Element
                             && x.Name.Equals("tr", StringComparison.OrdinalIgnoreCase)))
                    yield return row;
            }
        }
    }

    private static void AddText(string text, Output output, RunStyle style, bool decode)
    {
        if (string.IsNullOrEmpty(text))
            return;
        if (decode)
            text = WebUtility.HtmlDecode(text);

        if (style.Preformatted)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var run = style.CreateRun(lines[0]);
            for (var i = 1; i < lines.Length; i++)
            {
                run.AppendChild(new Break());
                run.AppendChild(new Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
            }
            output.Inline().AppendChild(run);
            output.EndsWithSpace = false;
            return;
        }

        text = Whitespace.Replace(text, " ");
        if (output.EndsWithSpace)
            text = text.TrimStart();
        if (text.Length == 0)
            return;

        output.Inline().AppendChild(style.CreateRun(text));
        output.EndsWithSpace = text.EndsWith(' ');
    }

    private void AddImage(HtmlNode node, Output output, RunStyle style)
    {
        var alternativeText = WebUtility.HtmlDecode(node.GetAttributeValue("alt", string.Empty));
        var data = ImageProcessing == ImageProcessingMode.Embed
            ? FetchImage(node.GetAttributeValue("src", string.Empty).Trim())
            : null;
        var partType = data == null ? null : DetectImageType(data);
        if (partType == null)
        {
            AddText(alternativeText, output, style, decode: false);
            return;
        }

        var (width, height) = GetImageSize(node, data);
        var imagePart = _mainPart.AddImagePart(partType.Value);
        using (var stream = new MemoryStream(data, writable: false))
        {
            imagePart.FeedData(stream);
        }

        // Each image has its own part, so the number of image parts is an id unique in the document.
        var drawingId = (uint)_mainPart.ImageParts.Count();
        var name = "Picture " + drawingId;
        var drawing = CreateDrawing(_mainPart.GetIdOfPart(imagePart), drawingId, name,
            string.IsNullOrEmpty(alternativeText) ? null : alternativeText,
            width * EmusPerPixel, height * EmusPerPixel);
        output.Inline().AppendChild(new Run(drawing));
        output.EndsWithSpace = false;
    }

    /// <summary>Image bytes from a data: URI, or fetched through the IWebRequest; null when none can be had.</summary>
    private byte[] FetchImage(string source)
    {
        if (string.IsNullOrEmpty(source))
            return null;

        if (source.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            var comma = source.IndexOf(',');
            if (comma < 0)
                return null;
            var header = source.Substring(5, comma - 5);
            var payload = source.Substring(comma + 1);
            try
            {
                return header.EndsWith(";base64", StringComparison.OrdinalIgnoreCase)
                    ? Convert.FromBase64String(payload)
                    : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(payload));
            }
            catch (FormatException)
            {
                return null;
            }
        }

        if (_webRequest == null || !Uri.TryCreate(source, UriKind.RelativeOrAbsolute, out var uri))
            return null;
        if (uri.IsAbsoluteUri && !_webRequest.SupportsProtocol(uri.Scheme))
            return null;

        var resource = _webRequest.FetchAsync(uri, CancellationToken.None).GetAwaiter().GetResult();
        if (resource?.Content == null || (int)resource.StatusCode < 200 || (int)resource.StatusCode > 299)
            return null;

        using (var content = resource.Content)
        using (var memory = new MemoryStream())
        {
            content.CopyTo(memory);
            return memory.Length == 0 ? null : memory.ToArray();
        }
    }

    private static PartTypeInfo? DetectImageType(byte[] data)
    {
        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            return ImagePartType.Png;
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            return ImagePartType.Jpeg;
        if (data.Length >= 6 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F' && data[3] == '8')
            return ImagePartType.Gif;
        if (data.Length >= 26 && data[0] == 'B' && data[1] == 'M')
            return ImagePartType.Bmp;
        return null;
    }

    /// <summary>
    /// The size in pixels: the width/height attributes where given (one of them keeps the aspect ratio), else the
    /// size read from the image, scaled down to the text width.
    /// </summary>
    private static (long Width, long Height) GetImageSize(HtmlNode node, byte[] data)
    {
        var (naturalWidth, naturalHeight) = ReadPixelSize(data);
        var width = ParsePixels(node.GetAttributeValue("width", null));
        var height = ParsePixels(node.GetAttributeValue("height", null));

        if (width == null && height == null)
        {
            width = naturalWidth;
            height = naturalHeight;
        }
        else if (width == null)
        {
            width = naturalHeight > 0 ? height * naturalWidth / naturalHeight : height;
        }
        else if (height == null)
        {
            height = naturalWidth > 0 ? width * naturalHeight / naturalWidth : width;
        }

        long w = Math.Max(1, width.Value), h = Math.Max(1, height.Value);
        if (w > MaxImageWidthPixels)
        {
            h = Math.Max(1, h * MaxImageWidthPixels / w);
            w = MaxImageWidthPixels;
        }
        return (w, h);
    }

    private static long? ParsePixels(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        value = value.Trim();
        if (value.EndsWith("px", StringComparison.OrdinalIgnoreCase))
            value = value[..^2];
        return long.TryParse(value, out var pixels) && pixels > 0 ? pixels : null;
    }

    private static (long Width, long Height) ReadPixelSize(byte[] data)
    {
        if (data[0] == 0x89 && data.Length >= 24)
            return (ReadBigEndian(data, 16, 4), ReadBigEndian(data, 20, 4));
        if (data[0] == 'G')
            return (data[6] | data[7] << 8, data[8] | data[9] << 8);
        if (data[0] == 'B')
            return (Math.Abs(BitConverter.ToInt32(data, 18)), Math.Abs(BitConverter.ToInt32(data, 22)));

        // JPEG: the size is in the first start-of-frame segment (markers C0-CF but C4, C8 and CC).
        var position = 2;
        while (position + 9 < data.Length)
        {
            if (data[position] != 0xFF)
            {
                position++;
                continue;
            }
            var marker = data[position + 1];
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                return (ReadBigEndian(data, position + 7, 2), ReadBigEndian(data, position + 5, 2));
            position += 2 + (int)ReadBigEndian(data, position + 2, 2);
        }
        return (0, 0);
    }

    private static long ReadBigEndian(byte[] data, int offset, int length)
    {
        long value = 0;
        for (var i = 0; i < length; i++)
            value = value << 8 | data[offset + i];
        return value;
    }

    private static Drawing CreateDrawing(string relationshipId, uint id, string name, string description, long cx, long cy)
    {
        var properties = new DW.DocProperties { Id = id, Name = name };
        if (description != null)
            properties.Description = description;

        return new Drawing(
            new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                properties,
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(
                    new A.GraphicData(
                        new PIC.Picture(
                            new PIC.NonVisualPictureProperties(
                                new PIC.NonVisualDrawingProperties { Id = 0U, Name = name },
                                new PIC.NonVisualPictureDrawingProperties()),
                            new PIC.BlipFill(
                                new A.Blip { Embed = relationshipId },
                                new A.Stretch(new A.FillRectangle())),
                            new PIC.ShapeProperties(
                                new A.Transform2D(
                                    new A.Offset { X = 0L, Y = 0L },
                                    new A.Extents { Cx = cx, Cy = cy }),
                                new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                DistanceFromTop = 0U,
                DistanceFromBottom = 0U,
                DistanceFromLeft = 0U,
                DistanceFromRight = 0U
            });
    }

    /// <summary>The run formatting inherited from the enclosing HTML elements.</summary>
    private readonly record struct RunStyle(
        bool Bold = false,
        bool Italic = false,
        bool Underline = false,
        bool Strike = false,
        bool Monospace = false,
        bool Preformatted = false,
        VerticalPositionValues? Position = null,
        string FontSize = null,
        string Color = null)
    {
        public RunProperties CreateProperties()
        {
            var properties = new RunProperties();
            if (Monospace)
                properties.AppendChild(new RunFonts { Ascii = "Courier New", HighAnsi = "Courier New", ComplexScript = "Courier New" });
            if (Bold)
                properties.AppendChild(new Bold());
            if (Italic)
                properties.AppendChild(new Italic());
            if (Strike)
                properties.AppendChild(new Strike());
            if (Color != null)
                properties.AppendChild(new Color { Val = Color });
            if (FontSize != null)
                properties.AppendChild(new FontSize { Val = FontSize });
            if (Underline)
                properties.AppendChild(new Underline { Val = UnderlineValues.Single });
            if (Position != null)
                properties.AppendChild(new VerticalTextAlignment { Val = Position.Value });
            return properties;
        }

        public Run CreateRun(string text) =>
            new(CreateProperties(), new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>The block elements produced so far and the paragraph that inline content goes into.</summary>
    private sealed class Output
    {
        private readonly IList<OpenXmlCompositeElement> _elements;
        private Paragraph _paragraph;

        public Output(IList<OpenXmlCompositeElement> elements) => _elements = elements;

        /// <summary>Left indentation (twips) of the paragraphs opened from now on.</summary>
        public int Indent { get; set; }

        /// <summary>The hyperlink that runs go into, while inside an &lt;a&gt;.</summary>
        public Hyperlink Hyperlink { get; set; }

        /// <summary>Whether the text so far ends with a space (or nothing), so that a leading space is dropped.</summary>
        public bool EndsWithSpace { get; set; } = true;

        /// <summary>The element inline content is appended to: the open hyperlink or paragraph, opened on demand.</summary>
        public OpenXmlCompositeElement Inline() => Hyperlink ?? (OpenXmlCompositeElement)(_paragraph ?? Open());

        public Paragraph Open(bool hanging = false)
        {
            Close();
            _paragraph = new Paragraph();
            if (Indent > 0)
            {
                var indentation = new Indentation { Left = Indent.ToString() };
                if (hanging)
                    indentation.Hanging = (ListIndentTwips / 2).ToString();
                _paragraph.AppendChild(new ParagraphProperties(indentation));
            }
            _elements.Add(_paragraph);
            EndsWithSpace = true;
            return _paragraph;
        }

        public void Close()
        {
            _paragraph = null;
            Hyperlink = null;
            EndsWithSpace = true;
        }

        public void Add(OpenXmlCompositeElement element)
        {
            Close();
            _elements.Add(element);
        }
    }
}
