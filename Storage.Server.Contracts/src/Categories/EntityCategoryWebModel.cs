using System.Collections.Generic;

namespace Storage.Server.Contracts.Categories
{
    /// <summary>
    /// One page of the categories of an entity. TotalCount is the count over all pages.
    /// </summary>
    public sealed class EntityCategoryWebModel
    {
        public long EntityId { get; set; }

        public EntityTypes EntityType { get; set; }

        public long TotalCount { get; set; }

        public List<CategoryWebModel> Categories { get; set; } = new List<CategoryWebModel>();
    }
}
