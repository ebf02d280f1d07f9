/*
 * Holds one news feed entry's customer, owner, type, text, image link, timestamp and read date,
 * and can contain further entries of the same type.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Server.Services.Settings.Entities
{
    public sealed class NewsFeedDataModel
    {
        public long Id { get; set; }
        public int CustomerId { get; set; }
        public long? OwnerId { get; set; }
        public NewsFeedType Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public long? ExternalId { get; set; }
        public bool IsCluster { get; set; }

        /// <summary>
        /// Typed as object, so this field can hold a payload of any shape.
        /// </summary>
        public object Json { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime? ReadDate { get; set; }
        public bool? HideOnTopicSelection { get; set; }
        /// <summary>
        /// Each nested item is itself a full model, so entries can form a tree.
        /// </summary>
        public List<NewsFeedDataModel> Nested { get; set; }
    }
}
