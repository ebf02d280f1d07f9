/*
 * Adds a weak ETag, computed from a SHA-256 hash of the JSON-serialized result value, to
 * successful GET object results. It returns 304 Not Modified when the request's If-None-Match
 * lists the same tag.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Net.Http.Headers;

namespace Storage.Server.Controllers.Filters;

/// <summary>
/// Формирует weak ETag по хешу body в ответе  и возвращает 304, если клиентский
/// <c>If-None-Match</c> совпал.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class ETagResponseAttribute : ResultFilterAttribute
{
    public override void OnResultExecuting(ResultExecutingContext context)
    {
        var request = context.HttpContext.Request;
        var response = context.HttpContext.Response;

        // Only GET requests qualify, and only when the result is an ObjectResult with a non-null
        // value and a status of 200 or no status. Every other result passes through untouched.
        if (!HttpMethods.IsGet(request.Method) ||
            context.Result is not ObjectResult { Value: { } value } result ||
            (result.StatusCode ?? StatusCodes.Status200OK) != StatusCodes.Status200OK)
            return;

        string etag;
        try
        {
            // Serializes with the runtime type, so properties of derived types are part of the
            // hash.
            var json = JsonSerializer.SerializeToUtf8Bytes(value, value.GetType(), HashOptions);
            // Keeps the first 16 of the 32 hash bytes, which gives 32 hex characters inside W/"…".
            etag = "W/\"" + Convert.ToHexString(SHA256.HashData(json), 0, 16) + "\"";
        }
        catch (Exception)
        {
            // If serialization throws, the response is sent without an ETag or the Cache-Control
            // change.
            return;
        }

        response.Headers[HeaderNames.ETag] = etag;
        // "no-cache" makes clients revalidate with If-None-Match before reusing a stored copy.
        response.Headers[HeaderNames.CacheControl] = "private, no-cache";

        // Each comma-separated tag is trimmed and compared ordinally against the full W/"…"
        // string. Any match replaces the body with an empty 304.
        if (request.Headers.TryGetValue(HeaderNames.IfNoneMatch, out var ifNoneMatch) &&
            ifNoneMatch.ToString().Split(',').Any(x => string.Equals(x.Trim(), etag, StringComparison.Ordinal)))
            context.Result = new StatusCodeResult(StatusCodes.Status304NotModified);
    }

    // Параметры стабильной сериализации для хеша 
    private static readonly JsonSerializerOptions HashOptions = new()
    {
        ReferenceHandler = ReferenceHandler.IgnoreCycles,
    };
}
