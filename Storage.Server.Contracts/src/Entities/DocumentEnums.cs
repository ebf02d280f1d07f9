namespace Storage.Server.Contracts.Entities
{
    /// <summary>
    /// Values are implicit from 0. Reordering changes the stored codes.
    /// </summary>
    public enum DocumentType
    {
        Common,
        Locked,
        Label,
        DirectoryLabel,
        LabelExternal,
        /// <summary>A saved mail message, only its owner opens it by link (LinkService of 004).</summary>
        MailMessage,
        /// <summary>Label of another entity (004 DocumentService/DirectoryService of another version); a new value.</summary>
        EntityLabel = 6,
        /// <summary>Text of another entity (004 DocumentService/DirectoryService of another version); a new value.</summary>
        EntityText = 7,
        /// <summary>Type hidden from the user (004 DocumentService/DirectoryService of another version); a new value.</summary>
        Unknown = -1,
        /// <summary>Label of an application (006 LocalDocumentService of another version: copied as a label, never downloaded); a new value.</summary>
        App = 8,
        /// <summary>Label of a page (006 LocalDocumentService of another version: copied as a label, never downloaded); a new value.</summary>
        PageLabel = 9
    }

    public enum DocumentKind
    {
        Unknown = 0,
        Word = 1,
        Spreadsheet = 2,
        Presentation = 3
    }

    /// <summary>
    /// Deleted is -1. The positive values follow processing order from NeedConvert to Processed.
    /// </summary>
    public enum DocumentStatus
    {
        Deleted = -1,
        Default = 0,
        NeedConvert = 1,
        Converted = 2,
        CreatePreview = 3,
        Processed = 4
    }

    /// <summary>
    /// NotSuuported is negative, which keeps it apart from the Unknown default of 0.
    /// </summary>
    public enum FilePreviewStatus
    {
        NotSuuported = -1,
        Unknown = 0,
        Success = 1,
        Processing = 2,
        Error = 3,
        /// <summary>No preview can be had for the file (004 DocumentService/DirectoryService of another version); a new value.</summary>
        NotAvailable = 4
    }

    /// <summary>
    /// Negative values are removed or banned states, and NotApproved is the default 0.
    /// </summary>
    public enum ContactState
    {
        Ban = -2,
        Deleted = -1,
        NotApproved = 0,
        Active = 1,
    }
}
