// Stand-in for DevGroup.CardDav (not served by any registry): the HTTP answer of a CardDAV method.
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using DevGroup.CardDav.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DevGroup.CardDav.Implementations.Communication;

/// <summary>
/// Writes a status code, the DAV header, extra headers and a text or XML body (UTF-8, no byte order mark).
/// </summary>
public sealed class CardDavResult : ActionResult
{
    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

    /// <summary>string or XDocument; null writes no body.</summary>
    public object? Content { get; set; }

    public string? ContentType { get; set; }

    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public static CardDavResult FromStatus(HttpStatusCode status) => new() { Status = status };

    public static CardDavResult Error(HttpStatusCode status, XName precondition, string? description = null)
    {
        var error = new XElement(CardDavNamespaces.Dav + "error", new XElement(precondition));
        if (!string.IsNullOrEmpty(description))
        {
            error.Add(new XElement(CardDavNamespaces.Dav + "responsedescription", description));
        }

        return new CardDavResult { Status = status, Content = new XDocument(error), ContentType = "application/xml; charset=utf-8" };
    }

    public override async Task ExecuteResultAsync(ActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var response = context.HttpContext.Response;
        response.StatusCode = (int)Status;
        response.Headers["DAV"] = CardDavNamespaces.ComplianceClasses;
        foreach (var header in Headers)
        {
            response.Headers[header.Key] = header.Value;
        }

        string? body = Content switch
        {
            XDocument document => ToText(document),
            string text => text,
            null => null,
            _ => Content.ToString(),
        };

        if (body == null)
        {
            return;
        }

        response.ContentType = ContentType ?? (Content is XDocument ? "application/xml; charset=utf-8" : "text/plain; charset=utf-8");
        var bytes = new UTF8Encoding(false).GetBytes(body);
        response.ContentLength = bytes.Length;
        if (!HttpMethods.IsHead(context.HttpContext.Request.Method))
        {
            await response.Body.WriteAsync(bytes, context.HttpContext.RequestAborted);
        }
    }

    private static string ToText(XDocument document)
    {
        var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, settings))
        {
            document.Save(writer);
        }

        return new UTF8Encoding(false).GetString(stream.ToArray());
    }
}
