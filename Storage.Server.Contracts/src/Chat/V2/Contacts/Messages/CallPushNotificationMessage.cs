using Storage.Server.Contracts.Chat.Entities;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Chat.V2.Contacts.Messages
{
    /// <summary>
    /// Describes one call push. One message is created per receiver.
    /// </summary>
    public class CallPushNotificationMessage
    {
        /// <summary>
        /// Идентификатор комнаты
        /// </summary>
        public string RoomUid { get; set; }

        /// <summary>
        /// Идентификатор вызова Uid
        /// </summary>
        public string CallUid { get; set; }

        /// <summary>
        /// Тип вызова
        /// </summary>
        public CallChatTypes CallType { get; set; }

        /// <summary>
        /// Инициатор вызова
        /// </summary>
        public string InitiatorJid { get; set; }

        /// <summary>
        /// Список учатсников вызова
        /// </summary>
        public List<string> Participants { get; set; }

        /// <summary>
        /// Получатель вызова
        /// </summary>
        public string ReceiverJid { get; set; }
    }
}
