namespace Storage.Server.Services.Documents.Entities;

#pragma warning disable CS1591

/// <summary>
/// Сводка истории редактора из активных строк v.S в порядке v.N.
/// </summary>
/// <remarks>
/// N — порядковый номер версии, S — id файла активной строки.
/// </remarks>
public sealed class EditorDocumentHistory
{
    /// <summary>
    /// Starts empty, so a document with no history still returns a list.
    /// </summary>
    public List<EditorDocumentHistoryItem> History { get; set; } = new();

    /// <summary>
    /// The v.N of the current version; CurrentFileId is its v.S.
    /// </summary>
    public long CurrentVersion { get; set; }

    public long CurrentFileId { get; set; }

    /// <summary>
    /// Total number of entries, which may differ from History.Count if the history is paged.
    /// </summary>
    public int TotalCount { get; set; }
}

/// <summary>
/// Элемент истории редактора, содержащий v.N и связанный v.S.
/// </summary>
public sealed class EditorDocumentHistoryItem
{
    /// <summary>
    /// Version is the v.N and VersionId the v.S; the two can differ, so keep them apart.
    /// </summary>
    public long Version { get; set; }

    public long VersionId { get; set; }

    /// <summary>
    /// Key passed to the editor for this version.
    /// </summary>
    public string Key { get; set; }

    public DateTime Created { get; set; }

    public EditorDocumentHistoryUser User { get; set; }
}

/// <summary>
/// Пользователь редактора в истории версий.
/// </summary>
public sealed class EditorDocumentHistoryUser
{
    /// <summary>
    /// Id as a string, in the form the editor expects.
    /// </summary>
    public string Id { get; set; }

    public string Name { get; set; }
}

/// <summary>
/// Details редактора по конкретному v.N.
/// </summary>
public sealed class EditorDocumentHistoryVersion
{
    /// <summary>
    /// Entry for a single v.N. Previous is null when there is no earlier version.
    /// </summary>
    public long DocumentId { get; set; }

    public long VersionId { get; set; }

    public long Version { get; set; }

    public string Key { get; set; }

    public string FileType { get; set; }

    public EditorDocumentHistoryPreviousVersion Previous { get; set; }

    /// <summary>
    /// Id of the file holding the changes, if one exists; nullable.
    /// </summary>
    public long? ChangesFileId { get; set; }
}

/// <summary>
/// Предыдущая v.S для сравнения в редакторе.
/// </summary>
public sealed class EditorDocumentHistoryPreviousVersion
{
    /// <summary>
    /// v.S of the earlier version compared against.
    /// </summary>
    public long VersionId { get; set; }

    public string Key { get; set; }

    public string FileType { get; set; }
}
