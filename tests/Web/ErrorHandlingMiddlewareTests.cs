/*
 * Checks how the error middleware turns a thrown exception into a response. Run builds a fresh
 * context, wraps a next step that always throws, invokes the middleware and rewinds the body so
 * each test can read the status and JSON that were written.
 */
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Xunit;

namespace Storage.Server.Tests.Web;

public class ErrorHandlingMiddlewareTests
{
    private static async Task<HttpContext> Run(string path, Exception exception)
    {
        var context = new DefaultHttpContext();
        context.Request.Path = path;
        // A MemoryStream replaces the default body so the written bytes can be read back and
        // measured.
        context.Response.Body = new MemoryStream();
        var middleware = new ErrorHandlingMiddleware(_ => throw exception, NullLoggerFactory.Instance);

        await middleware.Invoke(context);

        // Without rewinding, the reader would start at the end of the stream and see an empty
        // body.
        context.Response.Body.Position = 0;
        return context;
    }

    [Fact]
    public async Task ApiExceptionAnswersItsStatusCodeAndMessageAsJson()
    {
        var context = await Run("/api/v1/documents", new ApiException(ApiStatusCode.NotFound, 51012, "Not here", new { Id = 5 }));

        Assert.Equal((int)HttpStatusCode.NotFound, context.Response.StatusCode);
        var body = JObject.Parse(await new StreamReader(context.Response.Body).ReadToEndAsync());
        Assert.Equal(404, (int)body["ErrorCode"]);
        Assert.Equal(51012, (int)body["AppErrorCode"]);
        Assert.Equal("Not here", (string)body["Message"]);
        Assert.Equal(5, (int)body["Object"]["Id"]);
    }

    [Fact]
    public async Task InternalErrorsHideTheMessageAndWebDavPathsGetNoBody()
    {
        // For a 500, the client must not see the exception's own message.
        var hidden = await Run("/api/v1/documents", new ApiException(ApiStatusCode.InternalServerError, "secret detail"));
        Assert.Equal(500, hidden.Response.StatusCode);
        Assert.DoesNotContain("secret", await new StreamReader(hidden.Response.Body).ReadToEndAsync());

        // A DavWWWRoot path must leave the body empty yet still set a non-200 status.
        var dav = await Run("/DavWWWRoot/file.txt", new ApiException(ApiStatusCode.NotFound, "missing"));
        Assert.Equal(0, dav.Response.Body.Length);
        Assert.NotEqual(200, dav.Response.StatusCode);
    }
}
