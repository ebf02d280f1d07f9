/*
 * JSON shapes for Newtonsoft.Json: a WebDAV item with name, path, file flag and attached directory
 * or document info, and a write result with an HTTP status and ETag. Each JSON key is pinned with
 * JsonProperty, so renaming a C# property leaves the JSON unchanged.
 */
using Newtonsoft.Json;
using System.Net;

namespace Storage.Server.Controllers.Services.Entities;

/// <summary>
/// The method target applies JsonConstructor to the parameterless primary constructor. Newtonsoft
/// creates the object with it and then fills properties through their setters.
/// </summary>
[method: JsonConstructor]
public sealed class WebDavResponseItem()
{
    [JsonProperty("Name")]
    public string? Name { get; set; }

    /// <summary>
    /// Path is non-nullable but has no initializer, so it stays null until it is set or
    /// deserialized.
    /// </summary>
    [JsonProperty("Path")]
    public string Path { get; set; }

    [JsonProperty("IsFile")]
    public bool IsFile { get; set; }

    [JsonProperty("DocumentDirectories")]
    public List<WebDavItemInfo>? DocumentDirectories { get; set; }

    [JsonProperty("Document")]
    public WebDavItemInfo? Document { get; set; }
}

[method: JsonConstructor]
public sealed class WebDavWriteResult()
{
    /// <summary>
    /// HttpStatusCode is an enum, so without a converter Newtonsoft reads and writes it as its
    /// numeric value, for example 201.
    /// </summary>
    [JsonProperty("StatusCode")]
    public HttpStatusCode StatusCode { get; set; }

    [JsonProperty("ETag")]
    public string? ETag { get; set; }
}
