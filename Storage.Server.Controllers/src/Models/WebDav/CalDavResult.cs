/*
 * Writes a CalDAV response: it sets the status, adds the extra headers, advertises the DAV
 * compliance classes, then turns Content into text and writes it to the body as UTF-8. XML
 * content, whether an XDocument or an XElement, is serialized through ConvertToString and forces
 * text/xml. Strings pass through as they are, and byte arrays are decoded as UTF-8 and then
 * re-encoded. A leading byte order mark is stripped from the text before encoding, and nothing is
 * written when the text is empty.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Storage.Server.Controllers.Models.WebDav;
public class CalDavResult : ActionResult
{
    /// <summary>
    /// The UTF-8 preamble decoded to a string, used to detect a leading mark in the text content
    /// and strip it.
    /// </summary>
    private static readonly string _byteOrderMarkUtf8 = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());

    public CalDavResult() : base() { }

    public CalDavResult(Action<ControllerContext> content) : this()
    {
        Content = content;
    }

    /// <summary>
    /// Serializes the element together with its own tags through an XmlReader's ReadOuterXml, so
    /// the result has no XML declaration.
    /// </summary>
    public static string ConvertToString(XElement el)
    {
        ArgumentNullException.ThrowIfNull(el, nameof(el));

        var reader = el.CreateReader();
        reader.MoveToContent();

        return reader.ReadOuterXml();
    }

    public HttpStatusCode? Status { get; set; }

    public object Content { get; set; } = null!;

    public Dictionary<string, string> Headers { get; set; } = null!;

    public string ContentType { get; set; } = null!;

    public override void ExecuteResult(ActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context, nameof(context));

        var res = context.HttpContext.Response;

        // A null Status yields 200 OK.
        res.StatusCode = (int)(Status ?? HttpStatusCode.OK); 

        if (Headers?.Count > 0)
        {
            // Headers already set on the response are kept; only missing keys are added, so Add
            // never meets a key that is already there.
            var headers = Headers.Where(header => !res.Headers.ContainsKey(header.Key));
            foreach (var header in headers)
            {
                res.Headers.Add(header.Key, header.Value);
            }
        }
        res.Headers.Add("DAV", "1, 2, 3, calendar-access, calendar-schedule, calendar-proxy");
        object content = Content;
        string bytes = string.Empty;
        // An XDocument is unwrapped to its root so that it takes the XElement path.
        if (content is XDocument doc)
        {
            content = doc.Root;
        }

        if (content is XElement)
        {
            ContentType = "text/xml";
            using (var ms = new MemoryStream())
            {
                bytes = ConvertToString((XElement)content);
            }
        }
        else
        {
            // Content of any other type, including null, leaves the text empty.
            if (content is string)
            {
                bytes = (string)content;
            }
            else if (content is byte[])
            {
                bytes = Encoding.UTF8.GetString((byte[])content);
            }
            else if (content is Action<ActionContext>)
            {
                throw new NotImplementedException();
            }
        }

        // Removing the mark keeps the encoded body from starting with a byte order mark.
        if (bytes.StartsWith(_byteOrderMarkUtf8, StringComparison.Ordinal))
        {
            var lenght = _byteOrderMarkUtf8.Length;
            bytes = bytes.Remove(0, lenght);
        }

        var contentBytes = Encoding.UTF8.GetBytes(bytes);


        if (contentBytes.Length > 0)
        {
            // A MemoryStream body is written to directly and then rewound to position 0 so it can
            // be read from the start; any other body goes through the pipe writer.
            var stream = res.Body as MemoryStream;
            if (stream != null)
            {
                stream.Write(contentBytes);
                stream.Position = 0;
            }
            else
            {
                res.BodyWriter.Write(contentBytes.AsSpan());
            }
        }

        // Applied last, so the text/xml set for XML content replaces any value assigned earlier.
        if (ContentType != null)
        {
            res.ContentType = ContentType;
        }
    }
}
