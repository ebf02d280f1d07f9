/*
 * Accepts a client-supplied URL only if it is absolute http or https, has no user info or path
 * traversal, and shares host, port and path prefix with the configured document server URL.
 * EnsureAllowed turns a rejection into a BadRequest ApiException.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// SSRF-guard для URL чтения файла: клиентский URL обязан указывать строго
/// внутрь адреса DocumentServer.
/// </summary>
public static class DocumentServerUrlGuard
{
    public static void EnsureAllowed(string url, string documentServerUrl)
    {
        if (!IsAllowed(url, documentServerUrl))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Url is not allowed: only document server urls are accepted");
        }
    }

    public static bool IsAllowed(string url, string documentServerUrl)
    {
        // The URL is rejected if either value fails to parse as an absolute URI, including a
        // relative or malformed configured server URL.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri target) ||
            !Uri.TryCreate(documentServerUrl, UriKind.Absolute, out Uri documentServer))
        {
            return false;
        }

        if ((target.Scheme != Uri.UriSchemeHttp && target.Scheme != Uri.UriSchemeHttps) ||
            !string.IsNullOrEmpty(target.UserInfo) ||
            HasPathTraversal(target))
        {
            return false;
        }

        // Comparing IdnHost compares the ASCII (punycode) host form, case-insensitively.
        if (!string.Equals(target.IdnHost, documentServer.IdnHost, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (target.Port != documentServer.Port && (!target.IsDefaultPort || !documentServer.IsDefaultPort))
        {
            return false;
        }

        // Границей считается целый сегмент пути: префикс с завершающим '/'
        // не даёт приняться соседнему пути «.../tenant-2/».
        string basePath = documentServer.AbsolutePath.TrimEnd('/') + "/";
        return basePath == "/" || target.AbsolutePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    // Отклоняет пути с «..», закодированными точками и косыми чертами и обратной косой чертой.
    private static bool HasPathTraversal(Uri target)
    {
        string path = target.AbsolutePath;
        return path.Contains("..", StringComparison.Ordinal)
            || path.Contains("%2e", StringComparison.OrdinalIgnoreCase)
            || path.Contains("%2f", StringComparison.OrdinalIgnoreCase)
            || path.Contains("%5c", StringComparison.OrdinalIgnoreCase)
            || path.Contains('\\', StringComparison.Ordinal);
    }
}
