using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;
using SortMode = Storage.Server.Contracts.SortMode;

namespace Storage.Server.Dal.Auth.Entites
{
    /// <summary>
    /// Условия выборки пользователей
    /// </summary>
    public sealed class UserListConditions
    {
        /// <summary>
        /// Идентификатор пользователя
        /// </summary>
        public List<long>? Ids { get; set; }

        /// <summary>
        /// Фильтр по id компаний
        /// </summary>
        public List<int>? CustomerIds { get; set; }

        /// <summary>
        /// Поисковый запрос
        /// </summary>
        public string? Query { get; set; }

        /// <summary>
        /// Количество пропускаемых записей
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Количество возвращаемых записей
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// С выборкой ролей или без
        /// </summary>
        public bool WithRoles { get; set; }

        /// <summary>
        /// Фильтр по статусу пользователя
        /// </summary>
        public List<UserStatus>? Statuses { get; set; }

        /// <summary>
        /// Фильтр по полу
        /// </summary>
        public List<Gender>? Genders { get; set; }

        /// <summary>
        /// Тип сортировки
        /// </summary>
        public UserSortField? SortOrderField { get; set; }

        /// <summary>
        /// Метод сортировки
        /// </summary>
        public SortMode SortOrder { get; set; }

        /// <summary>
        /// Использовать SearcheLike
        /// </summary>
        public bool CanLikeSearch { get; set; }

        /// <summary>
        /// текущий пользователь - для ролей и доступа к компаниям
        /// </summary>
        public long? CurrentUserId { get; set; }

        /// <summary>
        /// Тип запрашиваемого пользователя
        /// </summary>
        public UserType? Type { get; set; }
    }
}
