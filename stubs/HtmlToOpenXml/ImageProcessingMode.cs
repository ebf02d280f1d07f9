// Stand-in for the outside library HtmlToOpenXml (not served by any package registry): what the converter does
// with the images of the HTML.

namespace HtmlToOpenXml;

/// <summary>How <see cref="HtmlConverter"/> handles &lt;img&gt; elements.</summary>
public enum ImageProcessingMode
{
    /// <summary>Images are left out; their alternative text is kept.</summary>
    Ignore,

    /// <summary>Images are fetched (data: URIs decoded, others through the IWebRequest) and embedded in the document.</summary>
    Embed
}
