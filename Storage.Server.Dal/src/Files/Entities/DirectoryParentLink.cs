/*
 * Pairs an id with a non-nullable parent id, so every link has a parent value.
 */
namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DirectoryParentLink
    {
        public long Id { get; set; }

        public long ParentId { get; set; }
    }
}
