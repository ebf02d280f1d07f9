/*
 * Holds a compact directory record with nullable parent, owner and author ids and a nested parent.
 */
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DirectoryShortParent
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public long? ParentId { get; set; }

        public long? OwnerId { get; set; }

        public long? AuthorId { get; set; }

        public DirectoryType Type { get; set; }

        /// <summary>
        /// Nests the same type, so ancestors form a linked chain through Parent.
        /// </summary>
        public DirectoryShortParent Parent { get; set; }
    }
}
