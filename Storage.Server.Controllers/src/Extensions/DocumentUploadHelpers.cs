namespace Storage.Server.Controllers.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Http;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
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
    public const string RoleIdsHeader = "RoleIds";
    public const string UserIdsHeader = "UserIds";

    /// <summary>
    /// Builds the upload info from the headers: "Directories" (ids separated by commas) or
    /// "DirectoryId", "DirectoryType" (name or number), "DocumentId", "RoleIds" and "UserIds" (ids to share with) and "Name" (URL-encoded when it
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

        var roleIds = ParseIds(headers[RoleIdsHeader].ToString());
        if (roleIds.Count > 0)
        {
            info.RoleIds = roleIds.ToArray();
        }

        var userIds = ParseIds(headers[UserIdsHeader].ToString());
        if (userIds.Count > 0)
        {
            info.UserIds = userIds.ToArray();
        }

        var name = headers[NameHeader].ToString();
        if (!string.IsNullOrWhiteSpace(name))
        {
            info.Name = name.Contains('%') ? WebUtility.UrlDecode(name) : name;
        }

        return info;
    }

    /// <summary>
    /// Checks a multipart upload: at least one file must come, and the upload info must name the
    /// target directory (see <see cref="DocumentUploadInfo.Validate"/>). Returns that directory.
    /// </summary>
    public static long Validate(this IFormFileCollection files, DocumentUploadInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        if (files == null || files.Count == 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "No files to upload");
        }

        return info.Validate();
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
