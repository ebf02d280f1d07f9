using Storage.Server.Contracts.Models;
using System.Collections.Generic;

namespace Storage.Server.Services.Chats
{
    /// <summary>
    /// Запрос поиска принятых заявок
    /// </summary>
    public class GetApprovedByContactListRequest
    {
        /// <summary>
        /// Владелец запроса
        /// </summary>
        public User OwnerUser { get; set; }

        /// <summary>
        /// Список идентификаторов импортированных контактов
        /// </summary>
        public List<long?> ImportedUserIds { get; set; }
    }
}
