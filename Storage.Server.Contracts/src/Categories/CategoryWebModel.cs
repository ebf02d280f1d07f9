using System;

namespace Storage.Server.Contracts.Categories
{
    /// <summary>
    /// A category as the web API returns it for an entity. SourceFolderId names the folder the
    /// category is inherited from; null when it is set on the entity itself.
    /// </summary>
    public sealed class CategoryWebModel
    {
        public Int64 Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public CategoryType Type { get; set; }

        public string Color { get; set; }

        public long? SourceFolderId { get; set; }
    }
}
