using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth.Entities
{
    /// <summary>
    /// Условия выборки пользователей
    /// </summary>
    public sealed class UserListConditions
    {
        /// <summary>
        /// Idшники пользователей
        /// </summary>
        public ICollection<long>? Ids { get; set; }

        /// <summary>
        /// Idшники  заказчиков
        /// </summary>
        public ICollection<int>? CustomerIds { get; set; }

        /// <summary>
        /// Строка по которой фильтруем пользователей: фио, логин, почта и т.д.
        /// </summary>
        public string? Query { get; set; }

        /// <summary>
        /// Смещение
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Количество записей
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Выбирать роли: true |false
        /// </summary>
        public bool WithRoles { get; set; }

        /// <summary>
        /// Статусы которые надо отфильтровать
        /// </summary>
        public List<UserStatus>? Statuses { get; set; }

        /// <summary>
        /// Optional gender filter; null leaves genders unfiltered.
        /// </summary>
        public List<Gender>? Genders { get; set; }

        /// <summary>
        /// Поле по которому будет производиться сортировка
        /// </summary>
        public UserSortField? SortOrderField { get; set; }

        /// <summary>
        /// Тип сортировки: по возрастанию / убыванию
        /// </summary>
        public SortMode SortOrder { get; set; }

        /// <summary>
        /// Произвести поиск используя модуль like: true |false
        /// </summary>
        public bool CanLikeSearch { get; set; }

        /// <summary>
        /// When true, only the listed customers are searched and their child customers are left
        /// out.
        /// </summary>
        public bool WithoutCustomerChildren { get; set; }

        public long? CurrentUserId { get; set; }
      
        /// <summary>
        /// Optional user type filter.
        /// </summary>
        public UserType? Type { get; set; }
    }
}
