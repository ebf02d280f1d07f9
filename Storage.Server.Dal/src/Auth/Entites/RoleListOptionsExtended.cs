using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;
using SortMode = Storage.Server.Contracts.SortMode;

namespace Storage.Server.Dal.Auth.Entites
{
    /// <summary>
    /// Опции выборки ролей (расширенные)
    /// </summary>
    public class RoleListOptionsExtended : RoleListOptions
    {
        /// <summary>
        /// Фильтр по типу роли
        /// </summary>
        public List<RoleType>? Types { get; set; }

        /// <summary>
        /// Фильтр по id пользователя
        /// </summary>
        public List<long>? UserIds { get; set; }

        /// <summary>
        /// Фильтр по id родительской роли
        /// </summary>
        public List<long>? ParentIds { get; set; }

        /// <summary>
        /// Фильтр по диапазону роли
        /// </summary>
        public int? FromRange { get; set; }

        /// <summary>
        /// Фильтр по диапазону роли
        /// </summary>
        public int? ToRange { get; set; }

        /// <summary>
        /// Дата изменения позже чем
        /// </summary>
        public DateTime? ChangeFrom { get; set; }

        /// <summary>
        /// Дата изменения раньше чем
        /// </summary>
        public DateTime? ChangeTo { get; set; }

        /// <summary>
        /// Дата создания позже чем
        /// </summary>
        public DateTime? CreateFrom { get; set; }

        /// <summary>
        /// Дата создания раньше чем
        /// </summary>
        public DateTime? CreateTo { get; set; }

        /// <summary>
        /// Тип сортировки
        /// </summary>
        public RoleSortField SortField { get; set; }

        /// <summary>
        /// Метод сортировки
        /// </summary>
        public int? SortOrder { get; set; }

        /// <summary>
        /// Фильтр по id компаний
        /// </summary>
        public List<int>? CustomerIds { get; set; }

        /// <summary>
        /// Исключить записи с этими id
        /// </summary>
        public List<long>? SkipIds { get; set; }
    }
}
