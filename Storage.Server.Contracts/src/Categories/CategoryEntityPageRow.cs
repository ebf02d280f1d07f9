/*
 * A category row on a page, with the total row count and an optional source folder.
 */
namespace Storage.Server.Contracts.Categories
{
    public sealed class CategoryEntityPageRow : CategoryShort
    {
        public long TotalCount { get; set; }

        public long? SourceFolderId { get; set; }
    }
}
