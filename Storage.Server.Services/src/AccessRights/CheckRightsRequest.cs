using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;

namespace Storage.Server.Services.AccessRights
{
    /// <summary>
    /// Input for one rights check over a batch of ids. All ids must share one EntityType and are
    /// checked for the same User and AccessType.
    /// </summary>
    public sealed class CheckRightsRequest
    {
        /// <summary>
        /// Список идентификаторов, для которых надо искать право доступа
        /// </summary>
        public ICollection<long> Ids { get; set; }
        /// <summary>
        /// Пользователь, по которому надо искать данные
        /// </summary>
        public User User { get; set; }
        /// <summary>
        /// Тип сущности, к которой относятся ids
        /// </summary>
        public EntityTypes EntityType { get; set; }
        /// <summary>
        /// Тип доступа
        /// </summary>
        public AccessType Type { get; set; }
        /// <summary>
        /// Контекст подключения. Только для транзакций и внутренних задач
        /// </summary>
        public ISessionContext Context { get; set; }
        /// <summary>
        /// Признак, выгружать ли все права или только для временно недоступных сущностей (архив, корзина, политика). Тогда вернет только те, права по которым не найдены в кэше
        /// </summary>
        public bool LoadAll { get; set; }
        /// <summary>
        /// Не использовать кэширование
        /// </summary>
        public bool DoNotUserCache { get; set; }
    }
}
