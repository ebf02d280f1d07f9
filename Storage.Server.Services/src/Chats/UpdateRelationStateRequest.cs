using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Chats
{
    /// <summary>
    /// Запрос обновления состояния отношений к контакту
    /// </summary>
    public class UpdateRelationStateRequest
    {
        /// <summary>
        /// Владелец
        /// </summary>
        public User Owner { get; set; }

        /// <summary>
        /// Пользователь контакт отношения с которым нужно обновить
        /// </summary>
        public long RelationContactId { get; set; }

        /// <summary>
        /// Состояние, которое нужно обновить
        /// </summary>
        public ChatUserRelationState State { get; set; }
    }
}
