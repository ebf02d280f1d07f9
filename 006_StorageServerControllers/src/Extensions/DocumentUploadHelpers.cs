namespace Storage.Server.Controllers.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Storage.Server.Contracts.Files;

/// <summary>
/// Reads the upload parameters that clients send as request headers (chunked and raw uploads,
/// where the body is the file itself).
/// </summary>
public static class DocumentUploadHelpers
{
    public const string DirectoriesHeader = "Directories";
    public const string DirectoryIdHeader = "DirectoryId";
    public const string DirectoryTypeHeader = "DirectoryType";
    public const string DocumentIdHeader = "DocumentId";
    public const string NameHeader = "Name";

    /// <summary>
    /// Builds the upload info from the headers: "Directories" (ids separated by commas) or
    /// "DirectoryId", "DirectoryType" (name or number), "DocumentId" and "Name" (URL-encoded when it
    /// holds '%'). Missing or unreadable headers leave their field unset.
    /// </summary>
    public static DocumentUploadInfo ParseHeader(HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var headers = request.Headers;
        var info = new DocumentUploadInfo();

        var directories = ParseIds(headers[DirectoriesHeader].ToString());
        if (directories.Count == 0)
        {
            directories = ParseIds(headers[DirectoryIdHeader].ToString());
        }

        if (directories.Count > 0)
        {
            info.Directories = directories.ToArray();
        }

        var directoryType = headers[DirectoryTypeHeader].ToString();
        if (!string.IsNullOrWhiteSpace(directoryType)
            && Enum.TryParse(directoryType.Trim(), true, out DirectoryType type))
        {
            info.DirectoryType = type;
        }

        if (long.TryParse(headers[DocumentIdHeader].ToString(), out var documentId) && documentId > 0)
        {
            info.DocumentId = documentId;
        }

        var name = headers[NameHeader].ToString();
        if (!string.IsNullOrWhiteSpace(name))
        {
            info.Name = name.Contains('%') ? WebUtility.UrlDecode(name) : name;
        }

        return info;
    }

    private static List<long> ParseIds(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new List<long>();
        }

        return value.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var id) ? id : 0)
            .Where(x => x > 0)
            .Distinct()
            .ToList();
    }
}
