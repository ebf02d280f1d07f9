using System.Collections.Generic;

namespace Storage.Server.ChatServer.Services.Entities
{
    /// <summary>
    /// The same type carries the page query and the page of messages found.
    /// </summary>
    public class HistoryChatMessageRequest
    {
        /// <summary>Chat ID</summary>
        public string ChatId { get; set; }

        /// <summary>Смещение необходимо для выборки сообщений в обратном порядке</summary>
        public int Offset { get; set; }

        /// <summary>Кол-во сообщений для выборки</summary>
        public int? Size { get; set; }

        /// <summary>
        /// Holds the result of the query rather than an input to it.
        /// </summary>
        public List<ContentChatMessage> Messages { get; set; }
    }
}
