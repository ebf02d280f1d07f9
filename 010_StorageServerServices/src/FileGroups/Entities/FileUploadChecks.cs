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
        Content = ContentSignature | MimeCompatibility | ManualMimeList | Undetermined,
        All = Extension | ContentSignature | MimeCompatibility | ManualMimeList | Undetermined
    }
}
