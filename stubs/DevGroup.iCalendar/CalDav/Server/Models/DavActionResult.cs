// Stand-in for DevGroup.iCalendar (not served by any registry): the HTTP answer of a CalDAV method.
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DevGroup.iCalendar.CalDav.Server.Models;

/// <summary>
/// Writes a status code, the DAV header, extra headers and a text or XML body (UTF-8, no byte order mark).
/// </summary>
public class DavActionResult : ActionResult
{
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

    /// <summary>string or XDocument; null writes no body.</summary>
    public object Content { get; set; }

    public string ContentType { get; set; }

    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static DavActionResult FromStatus(HttpStatusCode status) => new() { Status = status };

    /// <summary>A DAV:error body naming the failed precondition, e.g. (CalDav, "supported-calendar-component").</summary>
    public static DavActionResult Error(HttpStatusCode status, XName precondition, string? description = null)
    {
        var error = new XElement(DavNamespaces.Dav + "error", new XElement(precondition));
        if (!string.IsNullOrEmpty(description))
        {
            error.Add(new XElement(DavNamespaces.Dav + "responsedescription", description));
        }

        return new DavActionResult { Status = status, Content = new XDocument(error), ContentType = "application/xml; charset=utf-8" };
    }

    public override async Task ExecuteResultAsync(ActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var response = context.HttpContext.Response;
        response.StatusCode = (int)Status;
        response.Headers["DAV"] = DavNamespaces.ComplianceClasses;
        foreach (var header in Headers)
        {
            response.Headers[header.Key] = header.Value;
        }

        var body = Content switch
        {
            XDocument document => ToText(document),
            XElement element => ToText(new XDocument(element)),
            string text => text,
            null => null,
            _ => Content.ToString(),
        };

        if (body == null)
        {
            return;
        }

        response.ContentType = ContentType ?? (Content is XDocument or XElement ? "application/xml; charset=utf-8" : "text/plain; charset=utf-8");
        var bytes = new UTF8Encoding(false).GetBytes(body);
        response.ContentLength = bytes.Length;
        if (!HttpMethods.IsHead(context.HttpContext.Request.Method))
        {
            await response.Body.WriteAsync(bytes, context.HttpContext.RequestAborted);
        }
    }

    private static string ToText(XDocument document)
    {
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false, OmitXmlDeclaration = false };
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, settings))
        {
            document.Save(writer);
        }

        return new UTF8Encoding(false).GetString(stream.ToArray());
    }
}
