namespace Storage.Server.Dal.Files.Entities;

public enum FileAccessModifier
{
    /// <summary>
    /// Numbers are fixed; Public = 0 is also the default of an unset field.
    /// </summary>
    Public = 0,
    Protected = 1,
    Private = 2,
    /// <summary>Additional file of an existing document (a new version) (004 DocumentService/DirectoryService of another version); a new
    /// value, below Public: the document lists join a document's file only up to Public (DocumentRepository), and above Private a
    /// new version listed with no size or type.</summary>
    Additional = -1,
    /// <summary>File made as a copy of another document's file (004 DocumentService/DirectoryService of another version); a new value,
    /// below Public as Additional is.</summary>
    Copy = -2
}
