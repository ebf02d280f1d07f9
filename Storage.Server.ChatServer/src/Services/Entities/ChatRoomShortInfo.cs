/*
 * Holds a compact view of one chat room: its id, type, text fields, owner and current Jids, a list
 * of ChatMemberShort entries and an optional activity date, with the debugger showing id, type,
 * owner and last activity.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.ChatServer.Services.Entities
{
    using System.Diagnostics;
    using Storage.Server.Contracts.Chat.Entities;

    [DebuggerDisplay("Id:{ChatId}, Type:{Type}, OwnerJid:{OwnerJid}, LastActivityDate: {LastActivityDate}")]
    public sealed class ChatRoomShortInfo
    {
        public string ChatId { get; set; }

        public ChatRoomInfoTypesEnum Type { get; set; }

        public string Title { get; set; }
        public string Description { get; set; }

        public string OwnerJid { get; set; }

        public string CurrentJid { get; set; }

        /// <summary>
        /// Starts as null because nothing creates the list, so readers must handle a room with no
        /// member list.
        /// </summary>
        public List<ChatMemberShort> Members { get; set; }

        /// <summary>
        /// Nullable, so a room may carry no activity date at all.
        /// </summary>
        public DateTime? LastActivityDate { get; set; }
    }
}
