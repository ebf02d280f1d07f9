/*
 * Flat message record addressed by recipient id, kind and jid; content type and status are plain
 * ints here, while ChatMessage holds them as enums.
 */
using System;

namespace Storage.Server.Contracts.Chat.Entities
{
    public sealed class ChatMessageEntity
    {
        public long Id { get; set; }
        public DateTime Date { get; set; }
        public long FromId { get; set; }
        public string FromJid { get; set; }
        public long ToId { get; set; }
        public ChatMemberType ToType { get; set; }
        public string ToJid { get; set; }
        public string Body { get; set; }
        public int Type { get; set; }
        public int Status { get; set; }
        public bool IsEncrypt { get; set; }
    }
}
