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
        DocumentsCount = 3
    }
}
