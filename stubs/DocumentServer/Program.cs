// Stand-in for the outside document editor and converter server (not available here): an
// HTTP server on this machine answering the calls the program makes to its DocumentServerUrl setting
// (MessageKeys.DocumentServerUrl, default http://localhost:8085, where this listens unless "Urls" says otherwise):
//   POST /ConvertService.ashx  conversion. The program sends {"async","filetype","key","outputtype","title","url",...}
//        and a JWT (header "Authorization: Bearer", and again in the body's "token") signed HS256 with its
//        files.docservice.secret (empty when unset); this server checks it with its own "files.docservice.secret"
//        setting (same default), takes the request from the signed payload, fetches the source from "url", converts
//        and answers {"endConvert":true,"fileType","fileUrl","percent":100} or {"error":<code>} (-8 bad token, -4 the
//        source can't be fetched, -3 conversion failed). Conversions done for real: txt/md/csv/html/xml/docx sources to
//        pdf (PdfPig), docx (Open XML SDK) and txt/csv/html/md text. Every other pair (images, spreadsheets, slides,
//        pdf sources ...) is answered with the source bytes unchanged under the target extension.
//   GET  /cache/files/data/{id}/{name}  the converted file (kept in memory for an hour).
//   GET  /healthcheck  "true".
//   PUT  /reopenSession  the session-reopen call (only made when files.docservice.reopen.enabled is true): no editor
//        sessions are open here, so every key answers 404, which the program counts as done.
// The editor itself (web-apps api.js, co-editing, the save callback) is not stood in for: the program never calls it.

using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using DocumentServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["Urls"]))
    builder.WebHost.UseUrls("http://localhost:8085");
builder.Services.AddHttpClient();

var app = builder.Build();
var secret = app.Configuration["files.docservice.secret"] ?? string.Empty;
var results = new ConcurrentDictionary<string, ConvertedFile>();
var logger = app.Logger;

app.MapGet("/healthcheck", () => Results.Text("true"));

app.MapPost("/ConvertService.ashx", async (HttpContext context, IHttpClientFactory httpClientFactory) =>
{
    JsonObject? body;
    try
    {
        body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
    }
    catch (System.Text.Json.JsonException)
    {
        body = null;
    }
    if (body == null)
        return Error(ConvertError.Unknown, "the body is no JSON object");

    // The header token wins over the body's, as on the real server; the signed payload is the request.
    var header = context.Request.Headers.Authorization.ToString();
    var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : (string?)body["token"];
    JsonObject request;
    if (!string.IsNullOrEmpty(token))
    {
        var claims = DocumentToken.Verify(token, secret, out var reason);
        if (claims == null)
            return Error(ConvertError.Vkey, "token refused: " + reason);
        request = claims["payload"] as JsonObject ?? claims;
        logger.LogInformation("Conversion request, token checked: {Request}", request.ToJsonString());
    }
    else if (secret.Length == 0)
    {
        request = body;
    }
    else
    {
        return Error(ConvertError.Vkey, "no token, but a secret is set");
    }

    var fileType = ((string?)request["filetype"] ?? string.Empty).Trim('.').ToLowerInvariant();
    var outputType = ((string?)request["outputtype"] ?? string.Empty).Trim('.').ToLowerInvariant();
    var url = (string?)request["url"];
    var key = (string?)request["key"];
    if (string.IsNullOrEmpty(outputType) || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
        return Error(ConvertError.Unknown, "outputtype, url and key are required");

    byte[] source;
    try
    {
        var client = httpClientFactory.CreateClient();
        using var response = await client.GetAsync(url);
        if (!response.IsSuccessStatusCode)
            return Error(ConvertError.ConvertDownload, $"source {url} answered {(int)response.StatusCode}");
        source = await response.Content.ReadAsByteArrayAsync();
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
    {
        return Error(ConvertError.ConvertDownload, $"source {url}: {e.Message}");
    }

    byte[] converted;
    bool done;
    try
    {
        converted = Converter.Convert(source, fileType, outputType, out done);
    }
    catch (Exception e)
    {
        return Error(ConvertError.Convert, $"{fileType} to {outputType}: {e.Message}");
    }

    foreach (var old in results.Where(x => x.Value.Created < DateTime.UtcNow.AddHours(-1)).ToList())
        results.TryRemove(old.Key, out _);
    var id = Guid.NewGuid().ToString("N");
    var name = "output." + outputType;
    results[id] = new ConvertedFile(converted, name, DateTime.UtcNow);
    var fileUrl = $"{context.Request.Scheme}://{context.Request.Host}/cache/files/data/{id}/{name}";
    logger.LogInformation("Converted key {Key}: {FileType} ({SourceLength} bytes from {Url}) to {OutputType} ({Length} bytes, {How}) at {FileUrl}",
        key, fileType, source.Length, url, outputType, converted.Length, done ? "converted" : "source bytes passed on", fileUrl);

    return Results.Json(new JsonObject
    {
        ["endConvert"] = true,
        ["fileType"] = outputType,
        ["fileUrl"] = fileUrl,
        ["percent"] = 100
    });
});

app.MapGet("/cache/files/data/{id}/{name}", (string id, string name) =>
    results.TryGetValue(id, out var file) && file.Name == name
        ? Results.File(file.Content, Converter.ContentType(Path.GetExtension(name).Trim('.')), name)
        : Results.NotFound());

app.MapPut("/reopenSession", (string? key) => Results.NotFound(new { key, error = "no editing session is open on this stand-in" }));

app.Run();

IResult Error(ConvertError code, string reason)
{
    logger.LogWarning("Conversion refused with error {Code}: {Reason}", (int)code, reason);
    return Results.Json(new JsonObject { ["error"] = (int)code });
}

namespace DocumentServer
{
    /// <summary>A converted file as served from /cache/files/data.</summary>
    internal sealed record ConvertedFile(byte[] Content, string Name, DateTime Created);

    /// <summary>Error codes of the conversion API (the numbers the program's ErrorCode reads).</summary>
    internal enum ConvertError
    {
        Vkey = -8,
        ConvertDownload = -4,
        Convert = -3,
        Unknown = -1
    }
}
