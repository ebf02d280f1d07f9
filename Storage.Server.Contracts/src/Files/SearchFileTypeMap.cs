namespace Storage.Server.Contracts.Files;

/// <summary>
/// Маппер пользовательских категорий SearchFileType на расширения Elasticsearch-индекса и MIME-префиксы.
/// </summary>
public static class SearchFileTypeMap
{
    /// <summary>Словарь категорий поиска и связанных с ними расширений.</summary>
    private static readonly Dictionary<SearchFileType, string[]> Extensions = new()
    {
        [SearchFileType.Document] = new[]
        {
            "doc", "docx", "docm", "dot", "dotx", "odt", "ott", "rtf", "txt", "djvu", "epub", "fb2", "xps"
        },

        [SearchFileType.Spreadsheet] = new[]
        {
            "xls", "xlsx", "xlsm", "xlt", "xltx", "ods", "ots", "csv"
        },

        [SearchFileType.Presentation] = new[]
        {
            "ppt", "pptx", "pptm", "pot", "potx", "odp", "otp"
        },

        [SearchFileType.Diagram] = new[]
        {
            "vsdx", "vsdm", "vssx", "vstx", "drawio", "dia", "odg", "draw"
        },

        [SearchFileType.Image] = new[]
        {
            "jpg", "jpeg", "png", "gif", "bmp", "tif", "tiff", "webp", "svg", "heic", "ico"
        },

        [SearchFileType.Audio] = new[]
        {
            "mp3", "wav", "ogg", "flac", "aac", "m4a", "wma"
        },

        [SearchFileType.Video] = new[]
        {
            "mp4", "avi", "mkv", "mov", "wmv", "webm", "flv", "mpg", "mpeg"
        },

        [SearchFileType.Archive] = new[]
        {
            "zip", "rar", "7z", "tar", "gz", "bz2", "xz", "iso"
        },

        [SearchFileType.WebPage] = new[]
        {
            "html", "htm", "mht", "mhtml", "xml"
        },

        [SearchFileType.Pdf] = new[]
        {
            "pdf"
        }
    };

    /// <summary>Словарь категорий поиска и MIME-префиксов, по которым эти категории определяются.</summary>
    private static readonly Dictionary<SearchFileType, string> MimePrefixes = new()
    {
        [SearchFileType.Image] = "image/",
        [SearchFileType.Audio] = "audio/",
        [SearchFileType.Video] = "video/",
        [SearchFileType.Pdf] = "application/pdf"
    };

    /// <summary>Возвращает список расширений для указанной категории поиска.</summary>
    public static IReadOnlyList<string> GetExtensions(SearchFileType type)
    {
        return Extensions.TryGetValue(type, out var result)
            ? result
            : Array.Empty<string>();
    }

    /// <summary>Возвращает MIME-префикс для указанной категории поиска или null, если префикс не определён.</summary>
    public static string GetMimePrefix(SearchFileType type)
    {
        return MimePrefixes.TryGetValue(type, out var result)
            ? result
            : null;
    }

    /// <summary>Возвращает SQL-маски имён файлов (с префиксом %.) для указанной категории поиска.</summary>
    public static string[] GetNameMasks(SearchFileType type)
    {
        return GetExtensions(type)
            .Select(x => "%." + x)
            .ToArray();
    }

    /// <summary>Проверяет, разрешены ли для запроса обычные (не папочные) документы в составе выборки.</summary>
    public static bool AllowsDocuments(IReadOnlyCollection<SearchFileType> types)
    {
        // With no effective selection, both documents and folders are allowed; otherwise any
        // category other than Folder allows documents.
        return !HasSelection(types) || types.Any(x => x != SearchFileType.Folder);
    }

    /// <summary>Проверяет, разрешены ли для запроса папки в составе выборки.</summary>
    public static bool AllowsFolders(IReadOnlyCollection<SearchFileType> types)
    {
        // A selection without Folder excludes folders.
        return !HasSelection(types) || types.Contains(SearchFileType.Folder);
    }

    /// <summary>Возвращает уникальный список SQL-масок имён файлов для всех категорий поиска из выборки.</summary>
    public static string[] GetNameMasks(IReadOnlyCollection<SearchFileType> types)
    {
        if (!HasSelection(types))
            return Array.Empty<string>();

        // Categories that have no extensions contribute no masks; Distinct removes masks repeated
        // across categories.
        return types
            .SelectMany(GetNameMasks)
            .Distinct()
            .ToArray();
    }

    /// <summary>Возвращает уникальный список MIME-префиксов для всех категорий поиска из выборки.</summary>
    public static string[] GetMimePrefixes(IReadOnlyCollection<SearchFileType> types)
    {
        if (!HasSelection(types))
            return Array.Empty<string>();

        // Categories without a MIME prefix give null, which is filtered out here.
        return types
            .Select(GetMimePrefix)
            .Where(x => !string.IsNullOrEmpty(x))
            .Distinct()
            .ToArray();
    }

    /// <summary>Проверяет, входят ли быстрые ссылки в выборку поиска.</summary>
    public static bool ContainsShortcut(IReadOnlyCollection<SearchFileType> types)
    {
        // With no selection, or with Any selected, this is false, unlike the Allows* methods.
        return HasSelection(types) && types.Contains(SearchFileType.Shortcut);
    }

    /// <summary>Проверяет, входит ли категория "Остальное" в выборку поиска.</summary>
    public static bool ContainsOther(IReadOnlyCollection<SearchFileType> types)
    {
        return HasSelection(types) && types.Contains(SearchFileType.Other);
    }

    /// <summary>
    /// Возвращает все SQL-маски расширений, известные бэку (для применения заявки "Остальное").
    /// </summary>
    public static string[] GetAllKnownNameMasks()
    {
        // This covers every mapped extension, so that the "Other" category can be expressed as
        // exclusion of these masks.
        return Extensions.Keys
            .SelectMany(GetNameMasks)
            .Distinct()
            .ToArray();
    }

    /// <summary>
    /// Возвращает все MIME-префиксы, известные бэку (для применения заявки "Остальное").
    /// </summary>
    public static string[] GetAllKnownMimePrefixes()
    {
        return MimePrefixes.Values
            .Distinct()
            .ToArray();
    }

    /// <summary>Проверяет, что выборка задана, не пуста и не содержит категорию "Любой".</summary>
    private static bool HasSelection(IReadOnlyCollection<SearchFileType> types)
    {
        // Null, empty, or containing Any all mean "no filter".
        return types is { Count: > 0 } && !types.Contains(SearchFileType.Any);
    }
}
