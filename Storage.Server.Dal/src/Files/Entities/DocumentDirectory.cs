/*
 * Holds one directory with its tree links, ownership, type, flags and per-user markers. Clone
 * builds a new instance from most of these values, and ToString renders a short name-and-id label.
 */
using System;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files.Entities
{
    public sealed class DocumentDirectory
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Hash { get; set; }
        public string Color { get; set; }
        public string Description { get; set; }
        public long? ParentId { get; set; }
        public int Order { get; set; }
        public DirectoryType Type { get; set; }
        public int CustomerId { get; set; }
        public long? IconId { get; set; }
        public bool IsDeleted { get; set; }
        public long? PatternId { get; set; }
        public long? OwnerId { get; set; }
        public long? AuthorId { get; set; }
        public DateTime? Timestamp { get; set; }
        public DateTime? Date { get; set; }
        public bool SendNotification { get; set; }
        public bool HasRights { get; set; }
        public bool HasShare { get; set; }
        public long? Size { get; set; }
        public long? SourceParentId { get; set; }
        public long? SourceOwnerId { get; set; }
        public bool IsExcludedByUser { get; set; }
        public bool IsHiddenByUser { get; set; }
        public bool IsFavorite { get; set; }

        /// <summary>
        /// Copies every property except Id, Color, Date, HasRights, HasShare and Size, so the copy
        /// holds 0, null, null, false, false and null for them until they are assigned.
        /// </summary>
        public DocumentDirectory Clone()
        {
            return new DocumentDirectory
            {
                CustomerId = CustomerId,
                Description = Description,
                Hash = Hash,
                IconId = IconId,
                IsDeleted = IsDeleted,
                PatternId = PatternId,
                OwnerId = OwnerId,
                AuthorId = AuthorId,
                Timestamp = Timestamp,
                SendNotification = SendNotification,
                Type = Type,
                Name = Name,
                Order = Order,
                ParentId = ParentId,
                SourceParentId = SourceParentId,
                SourceOwnerId = SourceOwnerId,
                IsHiddenByUser = IsHiddenByUser,
                IsExcludedByUser = IsExcludedByUser,
                IsFavorite = IsFavorite
            };
        }

        /// <summary>
        /// Joins Name and Id with a semicolon: Name Reports and Id 42 give Reports;42, and a null
        /// Name gives ;42.
        /// </summary>
        public override string ToString()
        {
            return $"{Name};{Id}";
        }
    }
}
