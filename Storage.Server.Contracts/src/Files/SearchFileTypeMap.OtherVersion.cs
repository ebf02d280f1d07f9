using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Contracts.Files;

/// <summary>
/// Maps <see cref="SearchFileType"/> buckets onto stored file extensions and
/// document MIME types.
/// </summary>
public static class SearchFileTypeMap
{
    /// <summary>
    /// Buckets missing from this table (Any, Folder, Shortcut) yield no extensions. Entries are
    /// lowercase and have no leading dot.
    /// </summary>
    private static readonly Dictionary<SearchFileType, string[]> Extensions = new()
    {
        [SearchFileType.Document] = new[] { "doc", "docx", "docm", "dot", "dotx", "odt", "ott", "rtf", "txt", "pdf", "djvu", "epub", "fb2", "xps" },
        [SearchFileType.Spreadsheet] = new[] { "xls", "xlsx", "xlsm", "xlt", "xltx", "ods", "ots", "csv" },
        [SearchFileType.Presentation] = new[] { "ppt", "pptx", "pptm", "pot", "potx", "odp", "otp" },
        [SearchFileType.Diagram] = new[] { "vsdx", "vsdm", "vssx", "vstx", "drawio", "dia", "odg" },
        [SearchFileType.Image] = new[] { "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "webp", "svg", "heic", "ico" },
        [SearchFileType.Audio] = new[] { "mp3", "wav", "ogg", "flac", "aac", "m4a", "wma" },
        [SearchFileType.Video] = new[] { "mp4", "avi", "mkv", "mov", "wmv", "webm", "flv", "mpg", "mpeg" },
        [SearchFileType.Archive] = new[] { "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "iso" },
        [SearchFileType.WebPage] = new[] { "html", "htm", "mht", "mhtml", "xml" }
    };

    /// <summary>
    /// Only media buckets have a prefix; a MIME match can catch files whose extension is not
    /// listed.
    /// </summary>
    private static readonly Dictionary<SearchFileType, string> MimePrefixes = new()
    {
        [SearchFileType.Image] = "image/",
        [SearchFileType.Audio] = "audio/",
        [SearchFileType.Video] = "video/"
    };

    /// <summary>
    /// Extensions that define the bucket; empty for document-type-based buckets
    /// and for buckets with no file representation.
    /// </summary>
    public static IReadOnlyList<string> GetExtensions(SearchFileType type)
    {
        // Returns the shared array, so callers must not cast it back and modify it.
        return Extensions.TryGetValue(type, out var extensions) ? extensions : System.Array.Empty<string>();
    }

    /// <summary>
    /// MIME prefix covering the media buckets; null for other buckets.
    /// </summary>
    public static string GetMimePrefix(SearchFileType type)
    {
        return MimePrefixes.TryGetValue(type, out var prefix) ? prefix : null;
    }

    /// <summary>
    /// Buckets defined purely by <c>Document.Type</c>. Currently only
    /// <see cref="SearchFileType.Shortcut"/> qualifies, because its extensions
    /// overlap with <see cref="SearchFileType.Document"/>.
    /// </summary>
    public static bool IsDocumentTypeBased(SearchFileType type)
    {
        return type == SearchFileType.Shortcut;
    }

    /// <summary>
    /// True when the bucket can be expressed as a condition filter: it is
    /// document-type-based or carries an extension set or MIME prefix.
    /// Any and folder return false.
    /// </summary>
    public static bool HasDocumentCondition(SearchFileType type)
    {
        // Image gives true through both its extensions and its prefix; Shortcut gives true only
        // through the type check.
        return type is not (SearchFileType.Any or SearchFileType.Folder)
            && (IsDocumentTypeBased(type) || GetExtensions(type).Count > 0 || GetMimePrefix(type) is not null);
    }

    /// <summary>
    /// Name masks (<c>%.ext</c>) for extension buckets.
    /// </summary>
    public static string[] GetNameMasks(SearchFileType type)
    {
        // SQL LIKE patterns, for example Archive gives "%.zip", "%.rar" and so on. Buckets without
        // extensions give an empty array.
        return GetExtensions(type).Select(x => $"%.{x}").ToArray();
    }
}
