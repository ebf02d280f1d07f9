/*
 * Holds one directory's old and new size after a recalculation.
 */
namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DirectorySizeRecalcResult
    {
        public long Id { get; set; }
        public long? ParentId { get; set; }
        public int CustomerId { get; set; }
        public string Name { get; set; }
        public long? OldSize { get; set; }
        public long NewSize { get; set; }

        /// <summary>
        /// A null OldSize counts as changed: OldSize null and NewSize 0 give true.
        /// </summary>
        public bool IsChanged => OldSize != NewSize;

        /// <summary>
        /// A directory whose ParentId equals its own Id, for example Id 5 and ParentId 5, reports
        /// no parent.
        /// </summary>
        public bool HasParent => ParentId.HasValue && ParentId.Value != Id;
    }
}
