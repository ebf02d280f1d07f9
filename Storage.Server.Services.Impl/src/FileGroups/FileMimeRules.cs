/*
 * Decides which MIME type a file extension should carry and whether a type detected from the
 * content agrees with it. GetExpectedMimeType starts from a name-based lookup. When that lookup
 * yields only the generic binary type, it substitutes a value from the fixed table or plain text.
 * IsCompatible compares an expectation with a detected type through an ordered chain of extension
 * rules and ends with an alias switch, while GetDetectionSupport gives each extension a one-letter
 * code. All three read the same static sets, so editing one set changes the expectation, the
 * compatibility result and the code together.
 */
using Storage.Server.Common.Extensions;

namespace Storage.Server.Services.Impl.FileGroups;

internal static class FileMimeRules
{
    /// <summary>
    /// Marker for "no specific type": GetExpectedMimeType consults its fallbacks only when the
    /// normalized lookup equals exactly this value, and several IsCompatible rules accept it as an
    /// expectation.
    /// </summary>
    private const string GenericMimeType = "application/octet-stream";

    /// <summary>
    /// Extensions for which IsCompatible accepts any of the three detected executable types; like
    /// every set here, lookups ignore case.
    /// </summary>
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".cpl", ".dll", ".ocx", ".sys", ".vxd", ".scr", ".pif", ".msi", ".efi"
    };

    /// <summary>
    /// Extensions whose content may legitimately be plain text. IsCompatible accepts text/plain for
    /// them, GetExpectedMimeType falls back to text/plain, and GetDetectionSupport gives them "C"
    /// before any other check.
    /// </summary>
    private static readonly HashSet<string> TextExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".md", ".log", ".rtf", ".xml", ".json", ".html", ".htm", ".js", ".jse",
        ".vbs", ".vbe", ".wsf", ".wsh", ".ps1", ".psm1", ".psd1", ".bat", ".cmd", ".ini", ".cfg",
        ".config", ".fb2", ".asp", ".aspx", ".cgi", ".css", ".mht", ".mhtml", ".shtml", ".shtm",
        ".xhtml", ".xht", ".hta", ".svg", ".xsl", ".xslt", ".mjs", ".cjs", ".sh", ".reg", ".scf",
        ".eml", ".mbox", ".asx", ".fodt", ".fods", ".fodp"
    };

    /// <summary>
    /// Formats stored as ZIP containers, so detection reports application/zip for them;
    /// IsCompatible accepts that, and GetDetectionSupport gives them "B".
    /// </summary>
    private static readonly HashSet<string> ZipExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp", ".epub", ".docm", ".dotx", ".dotm",
        ".xlsm", ".xltx", ".xltm", ".pptm", ".ppsx", ".ppsm", ".potx", ".potm", ".ott", ".ots", ".otp",
        ".xps", ".oxps"
    };

    /// <summary>
    /// Compound-document formats, accepted when application/x-ole-storage is detected and the
    /// expectation passes IsOleMime.
    /// </summary>
    private static readonly HashSet<string> OleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".xls", ".ppt", ".dot", ".xlt", ".pps", ".pot"
    };

    /// <summary>
    /// Used only when the lookup yields the generic type, and checked before TextExtensions, so
    /// ".svg", which is in both, gets image/svg+xml rather than text/plain.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> StandardMimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".exe"] = "application/x-msdownload",
        [".com"] = "application/x-msdownload",
        [".cpl"] = "application/x-msdownload",
        [".dll"] = "application/x-msdownload",
        [".ocx"] = "application/x-msdownload",
        [".sys"] = "application/x-msdownload",
        [".vxd"] = "application/x-msdownload",
        [".scr"] = "application/x-msdownload",
        [".efi"] = "application/x-msdownload",
        [".wasm"] = "application/wasm",
        [".svg"] = "image/svg+xml",
        [".svgz"] = "image/svg+xml",
        [".msi"] = "application/x-ole-storage",
        [".rar"] = "application/vnd.rar",
        [".bz2"] = "application/x-bzip2",
        [".xz"] = "application/x-xz",
        [".webp"] = "image/webp",
        [".flac"] = "audio/flac",
        [".ogg"] = "application/ogg",
        [".oga"] = "application/ogg",
        [".f4v"] = "video/x-f4v",
        [".webm"] = "video/webm",
        [".epub"] = "application/epub+zip",
        [".fb2"] = "application/xml",
        [".djvu"] = "image/vnd.djvu",
        [".bat"] = "text/plain",
        [".cmd"] = "text/plain",
        [".ini"] = "text/plain",
        [".cfg"] = "text/plain",
        [".asp"] = "text/plain",
        [".cgi"] = "text/plain",
        [".mbox"] = "application/mbox",
        [".fodt"] = "application/xml",
        [".fods"] = "application/xml",
        [".fodp"] = "application/xml",
        [".oxps"] = "application/oxps",
        [".ogv"] = "video/ogg",
        [".m4v"] = "video/mp4"
    };

    /// <summary>
    /// fileName drives the lookup and extension drives the fallbacks, so both should describe the
    /// same file. Example: if the lookup for "file.log" gives the generic type, the table has no
    /// ".log" entry and TextExtensions yields text/plain. A null or blank lookup normalizes to an
    /// empty string, which is not the generic type, so it is returned empty with no fallback.
    /// </summary>
    internal static string GetExpectedMimeType(string fileName, string extension)
    {
        var normalized = NormalizeMime(FileMimeType.GetMimeType(fileName));
        return normalized == GenericMimeType && StandardMimeTypes.TryGetValue(extension, out var standardMimeType)
            ? standardMimeType
            : normalized == GenericMimeType && TextExtensions.Contains(extension)
                ? "text/plain"
                : normalized;
    }

    /// <summary>
    /// Returns true at the first rule that matches. The rules run in a fixed order: shortcuts that
    /// ignore the expectation, then an exact match, then family rules that also require an
    /// acceptable expectation, then the alias switch. Example: ".exe" expected as the generic type
    /// and detected as application/x-msdownload passes the executable rule. An expectation of
    /// application/mp3 with detected audio/mpeg passes only in the final switch.
    /// </summary>
    internal static bool IsCompatible(string extension, string expectedMime, string actualMime)
    {
        expectedMime = NormalizeMime(expectedMime);
        actualMime = NormalizeMime(actualMime);
        // The sets already ignore case, but the is-patterns and == comparisons below are ordinal,
        // so the extension is lowered once here for them.
        extension = extension.ToLowerInvariant();

        // These shortcuts accept a detected family type whatever the expectation is. For example,
        // ".json" content detected as text/plain passes even when application/json is expected.
        if (TextExtensions.Contains(extension) && actualMime == "text/plain")
            return true;
        if (ZipExtensions.Contains(extension) && actualMime == "application/zip")
            return true;
        if ((extension is ".ogg" or ".oga" or ".ogv") && actualMime == "application/ogg")
            return true;
        if (extension is ".asf" or ".wmv" && actualMime == "video/x-ms-asf")
            return true;
        if (extension == ".m4a" && actualMime == "audio/mp4")
            return true;
        if (extension == ".m4v" && actualMime == "video/mp4")
            return true;
        if (extension is ".aif" or ".aiff" && actualMime == "audio/aiff")
            return true;
        // The comparison ignores case on top of normalization, so "Image/PNG; q=1" matches
        // "image/png". Two blank inputs both become empty strings and also match here.
        if (string.Equals(expectedMime, actualMime, StringComparison.OrdinalIgnoreCase))
            return true;
        if (ZipExtensions.Contains(extension) && actualMime == "application/zip" && IsZipMime(expectedMime))
            return true;
        if (OleExtensions.Contains(extension) && actualMime == "application/x-ole-storage" && IsOleMime(expectedMime))
            return true;
        if (ExecutableExtensions.Contains(extension)
            && actualMime is "application/x-msdownload" or "application/x-executable" or "application/x-mach-binary"
            && expectedMime is GenericMimeType or "application/x-msdownload" or "application/x-executable" or "application/x-mach-binary")
        {
            return true;
        }
        if (TextExtensions.Contains(extension) && actualMime == "text/plain" && IsTextMime(expectedMime))
            return true;
        if (TextExtensions.Contains(extension) && actualMime == "text/plain" && expectedMime == GenericMimeType)
            return true;
        if (extension == ".rar" && actualMime == "application/vnd.rar"
            && expectedMime is GenericMimeType or "application/vnd.rar" or "application/x-rar-compressed")
        {
            return true;
        }
        if (extension == ".7z" && actualMime == "application/x-7z-compressed"
            && expectedMime is GenericMimeType or "application/x-7z-compressed")
        {
            return true;
        }
        if (extension == ".svgz" && actualMime == "application/gzip")
            return true;
        if (extension is ".gz" or ".tgz" && actualMime == "application/gzip"
            && expectedMime is GenericMimeType or "application/gzip" or "application/x-gzip" or "application/x-compressed")
        {
            return true;
        }
        if (extension == ".bz2" && actualMime == "application/x-bzip2" && expectedMime == GenericMimeType)
            return true;
        if (extension == ".xz" && actualMime == "application/x-xz" && expectedMime == GenericMimeType)
            return true;
        if (extension == ".webp" && actualMime == "image/webp" && expectedMime == GenericMimeType)
            return true;
        if (extension is ".ogg" or ".oga" && actualMime == "application/ogg" && expectedMime == GenericMimeType)
            return true;
        if (extension == ".flac" && actualMime == "audio/flac" && expectedMime == GenericMimeType)
            return true;
        if (extension == ".f4v" && actualMime == "video/x-f4v" && expectedMime == GenericMimeType)
            return true;
        if (extension == ".webm" && actualMime == "video/webm" && expectedMime == GenericMimeType)
            return true;
        if (extension == ".djvu" && actualMime == "image/vnd.djvu" && expectedMime == GenericMimeType)
            return true;
        if (extension == ".m4a" && actualMime == "audio/mp4"
            && expectedMime is "audio/m4a" or "audio/mp4")
        {
            return true;
        }
        if (extension == ".msi" && actualMime == "application/x-ole-storage" && expectedMime == GenericMimeType)
            return true;

        // Maps alternate names of an expectation onto the name the detector reports; any other
        // expectation still unmatched at this point is incompatible.
        return expectedMime switch
        {
            "application/x-zip-compressed" => actualMime == "application/zip",
            "application/x-rar-compressed" => actualMime == "application/vnd.rar",
            "application/x-gzip" => actualMime == "application/gzip",
            "application/mp3" => actualMime == "audio/mpeg",
            _ => false
        };
    }

    /// <summary>
    /// The set lookups ignore case, but the is-patterns and StartsWith here are ordinal, so the
    /// extension should arrive lowercase and dot-prefixed. The first matching check wins. For
    /// example, ".svg" yields "C", ".svgz" yields "B", ".accdb" matches the ".acc" prefix and
    /// yields "D", and ".exe" falls through to "A".
    /// </summary>
    internal static string GetDetectionSupport(string extension)
    {
        if (TextExtensions.Contains(extension))
            return "C";
        if (ZipExtensions.Contains(extension) || OleExtensions.Contains(extension) || extension is ".msi" or ".tgz" or ".wmv" or ".ogv" or ".ogg" or ".oga" or ".svgz")
            return "B";
        if (extension is ".com" or ".pif" or ".vxd" or ".bin" or ".bak" or ".lnk" or ".dib" or ".eps" or ".adn" or ".idx"
            or ".tmp" or ".old" or ".wasm" or ".temp" || extension.StartsWith(".acc", StringComparison.Ordinal))
        {
            return "D";
        }
        return "A";
    }

    /// <summary>
    /// Covers the generic type, both ZIP names, EPUB, and the OOXML and OpenDocument families
    /// matched by prefix.
    /// </summary>
    private static bool IsZipMime(string mimeType)
        => mimeType is GenericMimeType or "application/zip" or "application/x-zip-compressed"
            || mimeType == "application/epub+zip"
            || mimeType.StartsWith("application/vnd.openxmlformats-officedocument.", StringComparison.Ordinal)
            || mimeType.StartsWith("application/vnd.oasis.opendocument.", StringComparison.Ordinal);

    private static bool IsOleMime(string mimeType)
        => mimeType is GenericMimeType or "application/msword" or "application/vnd.ms-excel" or "application/vnd.ms-powerpoint" or "application/x-ole-storage";

    private static bool IsTextMime(string mimeType)
        => mimeType.StartsWith("text/", StringComparison.Ordinal)
            || mimeType is "application/json" or "application/xml" or "application/rtf" or "application/javascript" or "application/x-javascript";

    /// <summary>
    /// Null or whitespace becomes an empty string. Otherwise, outer spaces and everything from the
    /// first ';' are dropped, and the rest goes through ToLowerInvariantLocal. Example: "
    /// text/html; charset=utf-8 " is reduced to "text/html" before that final call.
    /// </summary>
    private static string NormalizeMime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Trim();
        var semicolon = normalized.IndexOf(';');
        if (semicolon >= 0)
            normalized = normalized[..semicolon];

        return normalized.Trim().ToLowerInvariantLocal();
    }
}
