namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    /// <summary>
    /// A raw push request. Mtype and Encrypted travel as strings, not typed values.
    /// </summary>
    public class PushNotificationMessage
    {
        /// <summary>
        /// Jid Отправителя
        /// </summary>
        public string SenderJid { get; set; }

        /// <summary>
        /// Jid Получателя
        /// </summary>
        public string RecipientJid { get; set; }

        /// <summary>
        /// Тип сообщения
        /// message/file/video/image/voice/geo/geo_request_to/geo_request_from/geo_not_allowed
        /// </summary>
        public string Mtype { get; set; }

        /// <summary>
        /// Текст сообщения
        /// </summary>
        public string? Message { get; set; }

        /// <summary>
        /// Группа
        /// </summary>
        public string RoomJid { get; set; }

        /// <summary>
        /// Идентификатор сообщения
        /// </summary>
        public string MessageId { get; set; }

        /// <summary>
        /// Зашифрованно ли сообщение
        /// </summary>
        public string Encrypted { get; set; }

        /// <summary>
        /// Id-персонального чата
        /// </summary>
        public string ChatId { get; set; }

        /// <summary>
        /// Текст заголовка нотификации
        /// </summary>
        public string? NotificationHeader { get; set; }
    }
}
