/*
 * Flat record of one chat message, holding room, sender, text and date, with its status and
 * content type kept as chat contract enums.
 */
using System;
using Storage.Server.Contracts.Chat.Entities;

namespace Storage.Server.Dal.Impl.Chats.Data
{
    internal sealed class ChatMessageData
    {
        public long Id { get; set; }
        public long RoomId { get; set; }
        public long FromId { get; set; }
        public string ChatId { get; set; }
        public string Text { get; set; }
        public ChatMessageStatus Status { get; set; }
        public DateTime Date { get; set; }
        public bool IsEnrypt { get; set; }
        public ChatContentType Type { get; set; }
    }
}
