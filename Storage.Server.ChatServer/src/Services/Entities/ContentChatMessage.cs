/*
 * Carries one chat message: the chat it belongs to, its sender, text and date, a content type and
 * status from the chat contracts, and both a numeric and a string identifier.
 */
namespace Storage.Server.ChatServer.Services.Entities
{
    using System;
    using Storage.Server.Contracts.Chat.Entities;

    /// <summary>Контент-содержимое сообщения</summary>
    public sealed class ContentChatMessage
    {
        public long Id { get; set; }

        public string ChatId { get; set; }

        /// <summary>Jid отправителя</summary>
        public string FromJid { get; set; }

        /// <summary>Отправленный текст. Если с файлом, то это его описание.</summary>
        public string Text { get; set; }

        /// <summary>
        /// Not nullable, so an unset date reads as DateTime.MinValue.
        /// </summary>
        public DateTime Date { get; set; }

        public ChatContentType Type { get; set; }

        public ChatMessageStatus Status { get; set; }

        public string InternalId { get; set; }
    }
}
