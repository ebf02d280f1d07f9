namespace Storage.Server.Contracts.Files;

/// <summary>
/// Coarse file classification used by search "File type" filtering.
/// </summary>
public enum SearchFileType
{
    /// <summary>
    /// Any means no file type restriction and has no condition.
    /// </summary>
    Any = 0,

    Folder = 1,

    Document = 2,

    Spreadsheet = 3,

    Presentation = 4,

    Diagram = 5,

    Image = 6,

    Audio = 7,

    Video = 8,

    Archive = 9,

    /// <summary>
    /// Shortcuts share the document extension set, so the distinct
    /// <see cref="DocumentType.Shortcut"/> value is used for this bucket.
    /// </summary>
    Shortcut = 10,

    /// <summary>
    /// WebPage uses extensions here, although it is also a label document type.
    /// </summary>
    WebPage = 11
}
