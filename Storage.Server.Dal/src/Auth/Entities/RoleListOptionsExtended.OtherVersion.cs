using Storage.Server.Contracts.Models;
using System.Collections.Generic;
using System.Data.SqlTypes;

namespace Storage.Server.Dal.Auth.Entities
{
    /// <summary>
    /// Параметры получения ролей
    /// </summary>
    public class RoleListOptionsExtended
    {
        /// <summary>ID организации</summary>
        public ICollection<int> CustomerIds { get; set; }

        /// <summary>Строка поиска</summary>
        public string Query { get; set; }

        /// <summary>Count of elements for one page</summary>
        public int Count { get; set; }

        /// <summary>Offset of elements</summary>
        public int Offset { get; set; }

        /// <summary>
        /// Тип сортировки
        /// </summary>
        public RoleOrderBy OrderType { get; set; }

        /// <summary>
        /// Порядок сортировки
        /// </summary>
        public OrderDirection OrderDirection { get; set; }

        /// <summary>ID сущности, назначения на которую должна возвращать роль</summary>
        public long EntityId { get; set; }

        /// <summary>
        /// Id пользователя.
        /// </summary>
        public long? UserId { get; set; }

        /// <summary>Фильтр по типам ролей.</summary>
        public ICollection<RoleType> RoleTypes { get; set; }

        /// <summary>
        /// Список id ролей в порядке сортировки.
        /// </summary>
        public IReadOnlyCollection<long> FilteredRoleIds { get; set; }
    }
}
