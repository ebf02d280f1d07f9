/*
 * Writes a WebDAV response: it sets the status (200 when none is given), copies the Headers except
 * Content-Length, then turns Content into bytes and writes them to the body. XML content is saved
 * through XElement.Save and forces text/xml. Strings are UTF-8 encoded, byte arrays are written as
 * they are, and delegate content is invoked so it can write the response itself. With no Content
 * at all, the response gets a zero Content-Length.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace Storage.Server.Controllers.Models.WebDav;

public class WebDavResult : ActionResult
{
    public WebDavResult() : base()
    {
    }

    public WebDavResult(Action<ControllerContext> content) : base()
    {
        Content = content;
    }

    public HttpStatusCode? StatusCode
    {
        get;
        set;
    }

    public object Content
    {
        get;
        set;
    }

    public Dictionary<string, StringValues> Headers
    {
        get;
        set;
    }

    public string ContentType
    {
        get;
        set;
    }

    /// <summary>
    /// Выполнить результат.
    /// </summary>
    /// <param name="context"></param>
    public override void ExecuteResult(ActionContext context)
    {
        var res = context.HttpContext.Response;

        res.StatusCode = (int)StatusCode.GetValueOrDefault(HttpStatusCode.OK);

        if (Headers != null && Headers.Count > 0)
        {
            // Content-Length is skipped, leaving the length to the body actually written. Indexer
            // assignment overwrites an existing header instead of throwing.
            foreach (var httpHeader in Headers.Where(v => v.Key != "Content-Length"))
            {
                res.Headers[httpHeader.Key] = httpHeader.Value;
            }
        }

        if (Content != null)
        {
            byte[] bytes = Array.Empty<byte>();

            if (Content is XDocument document)
            {
                // Content itself is replaced with the root, so executing the result again goes
                // straight to the XElement path.
                Content = document.Root;
            }

            if (Content is XElement xElement)
            {
                ContentType = "text/xml";
                using (var ms = new MemoryStream())
                {
                    xElement.Save(ms);
                    ms.Position = 0;
                    bytes = ms.ToArray();
                }
            }
            else
            {
                if (Content is string content)
                {
                    bytes = Encoding.UTF8.GetBytes(content);
                }
                else if (Content is byte[])
                {
                    bytes = (byte[])Content;
                }
                else if (Content is Action<ActionContext> action)
                {
                    // Delegates write the response themselves and leave bytes empty, so nothing
                    // more is written below.
                    action(context);
                }
                else if (Content is Action<ControllerContext> controllerAction)
                {
                    // When the context is not already a ControllerContext, a new one is built
                    // around it so the delegate receives the type it takes.
                    controllerAction(context as ControllerContext ?? new ControllerContext(context));
                }
            }

            if (bytes.Length > 0)
            {
                // A MemoryStream body is written directly and rewound to position 0; any other
                // body goes through the pipe writer.
                var ms = res.Body as MemoryStream;
                if (ms != null)
                {
                    ms.Write(bytes);
                    ms.Position = 0;
                }
                else
                {
                    res.BodyWriter.Write(bytes.AsSpan());
                }
            }
        }
        else
        {
            // Null content sets an explicit zero length and makes an empty write on the body pipe.
            res.Headers["Content-Length"] = 0.ToString();
            res.BodyWriter.Write([]);
        }

        // Applied last, so the text/xml set for XML content replaces any earlier value.
        if (ContentType != null)
        {
            res.ContentType = ContentType;
        }
    }
}
