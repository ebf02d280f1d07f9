using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Entities
{
    /// <summary>
    /// Filter for reading chat messages, newest first. Every filter left null is not applied;
    /// Count defaults to 20.
    /// </summary>
    public sealed class GetChatMessagesRequest
    {
        public List<long> Ids { get; set; }

        /// <summary>
        /// Messages at or after this time.
        /// </summary>
        public DateTime? StartDate { get; set; }

        /// <summary>
        /// Messages before this time.
        /// </summary>
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Author of the messages.
        /// </summary>
        public long? UserId { get; set; }

        public long? RoomId { get; set; }

        public int? Count { get; set; }

        public int? Offset { get; set; }
    }
}
