using System;

namespace Storage.Server.Services.FileGroups.Entities
{
    /// <summary>
    /// Bit flags with values 1, 2, 4, 8, 16 and 32. All = 31 leaves out TargetDirectoryQuotaOnly
    /// (32). Content = 30 is All without Extension.
    /// </summary>
    [Flags]
    public enum FileUploadChecks
    {
        None = 0,
        Extension = 1 << 0,
        ContentSignature = 1 << 1,
        MimeCompatibility = 1 << 2,
        ManualMimeList = 1 << 3,
        Undetermined = 1 << 4,
        TargetDirectoryQuotaOnly = 1 << 5,

        /// <summary>Index the uploaded content for full-text search (UserActionsController of another version); a new free bit.</summary>
        FullTextIndexContent = 1 << 6,
        /// <summary>Checks of another version that EventService asks for when it stores e-mail attachments as event
        /// materials (an existing document of that name, the size, the version lifetime, the quota); new bits.</summary>
        ExistingDocumentCheck = 1 << 7,
        FileSizeCheck = 1 << 8,
        VersionExpireDaysCheck = 1 << 9,
        QuotaCheck = 1 << 10,
        Content = ContentSignature | MimeCompatibility | ManualMimeList | Undetermined,
        All = Extension | ContentSignature | MimeCompatibility | ManualMimeList | Undetermined,
        /// <summary>Upload through a link with upload-only access: the nested directory limit is not applied (004 DocumentService/DirectoryService of another version); a new free bit.</summary>
        IgnoreNestedDirectoryLimit = 1 << 11
    }
}
