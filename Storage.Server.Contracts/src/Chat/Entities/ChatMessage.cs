/*
 * Chat message as the message repository saves and returns it: room, sender id and jid, text,
 * status, date, encryption flag, content type and attachments.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class ChatMessage
    {
        public long Id { get; set; }
        public long RoomId { get; set; }
        public long FromId { get; set; }
        public string FromJid { get; set; }
        public string ChatId { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Changed through IChatMessageRepository.UpdateStatus, which sets the status together with
        /// new text.
        /// </summary>
        public ChatMessageStatus Status { get; set; }
        public DateTime Date { get; set; }
        public bool IsEncrypt { get; set; }
        public ChatContentType Type { get; set; }
        public string ExternalId { get; set; }
        public List<ChatMessageAttachment> Attachments { get; set; }
    }
}
