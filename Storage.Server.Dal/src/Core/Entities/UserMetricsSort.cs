namespace Storage.Server.Dal.Core.Entities
{
    /// <summary>
    /// Numeric values are explicit so sort codes keep their meaning.
    /// </summary>
    public enum UserMetricsSort
    {
        User = 0,
        Space = 1,
        FilesCount = 2,
        DocumentsCount = 3,
        /// <summary>By user name; the same as User.</summary>
        By_Name = User,
        /// <summary>The same as FilesCount.</summary>
        By_Files = FilesCount,
        /// <summary>The same as DocumentsCount.</summary>
        By_Documents = DocumentsCount
    }
}
