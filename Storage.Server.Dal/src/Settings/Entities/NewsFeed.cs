/*
 * Defines the data shapes for news feed items: a NewsFeed record holding owner, category, content,
 * read state and a Nested list of child items, a NewsFeedChange pairing an item Id with an add or
 * delete marker, and bit-valued enums for categories and change kinds.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Dal.Settings.Entities
{
    public class NewsFeed
    {
        public long Id { get; set; }
        public int CustomerId { get; set; }
        public long? OwnerId { get; set; }
        public NewsFeedType Type { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public long? ExternalId { get; set; }
        public object Json { get; set; }
        public DateTime Timestamp { get; set; }
        public DateTime? ReadDate { get; set; }
        public bool? HideOnTopicSelection { get; set; }

        /// <summary>
        /// Child items share this type, so items can nest to any depth; the list starts as null
        /// until assigned.
        /// </summary>
        public List<NewsFeed> Nested { get; set; }
    }

    public class NewsFeedChange
    {
        public ChangeType Type { get; set; }
        public long Id { get; set; }
    }

    /// <summary>News Event categorization</summary>
    public enum NewsFeedType
    {
        Subject = 1,
        Person = 2,
        /// <summary>
        /// 3 sets the same bits as Subject | Person, so a bitwise test cannot tell Department from
        /// those two combined.
        /// </summary>
        Department = 3,
        Internet = 4,
        Tv = 8,
        Newspaper = 16,
        /// <summary>
        /// 28 is 4 | 8 | 16, so Smi covers Internet, Tv and Newspaper at once.
        /// </summary>
        Smi = 28,
        SocialMedia = 32,
        Feed = 64,
        Actual = 128,
        /// <summary>
        /// Every type bit (1 | 2 | 4 | 8 | 16 | 32 | 64 | 128); a filter by All matches any feed
        /// sharing a bit with it.
        /// </summary>
        All = Subject | Person | Internet | Tv | Newspaper | SocialMedia | Feed | Actual
    }

    public enum ChangeType
    {
        Delete = -1,
        Add = 1,
    }
}
