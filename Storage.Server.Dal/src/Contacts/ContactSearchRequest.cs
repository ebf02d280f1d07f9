using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Auth.Entities;
using UserSortField = Storage.Server.Dal.Auth.Entities.UserSortField;

namespace Storage.Server.Dal.Contacts
{
    /// <summary>
    /// Параметры поиска контактов.
    /// </summary>
    public sealed class ContactSearchRequest
    {
        /// <summary>
        /// Searches use LIKE matching unless a caller turns UseLike off.
        /// </summary>
        public ContactSearchRequest()
        {
            UseLike = true;
        }

        /// <summary>
        /// Поискать для пользователей убрать конкат
        /// </summary>
        public bool IsConcut { get; set; }

        /// <summary>
        /// Строка поиска.
        /// </summary>
        public string? Query { get; set; }

        /// <summary>
        /// Id-шники заказчиков.
        /// </summary>
        public List<int>? CustomerIds { get; set; }

        /// <summary>
        /// Separate from CustomerIds, so the full customer set can be passed apart from the filter
        /// itself.
        /// </summary>
        public List<int>? AllCustomerIds { get; set; }

        /// <summary>
        /// Id-шники ролей.
        /// </summary>
        public List<long>? RoleIds { get; set; }

        /// <summary>
        /// Id-шники групп.
        /// </summary>
        public List<long>? GroupIds { get; set; }

        /// <summary>
        /// Optional point in time used as a filter; null sets no such limit.
        /// </summary>
        public DateTime? Timestamp { get; set; }

        public List<long>? Ids { get; set; }

        public bool UseLike { get; set; }

        /// <summary>
        /// Смещение. С начало какой записи выводить результат.
        /// </summary>
        public int Offset { get; set; }

        /// <summary>
        /// Количество записей, которое нужно вывести.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// Поле, по которому будет производиться сортировка
        /// </summary>
        public UserSortField? SortOrderField { get; set; }

        /// <summary>
        /// Тип сортировки: по возрастанию / убыванию
        /// </summary>
        public SortMode? SortOrder { get; set; }

        /// <summary>
        /// Email, Phone and State are optional filters; null leaves that filter unused.
        /// </summary>
        public string? Email { get; set; }

        public string? Phone { get; set; }

        public ContactState? State { get; set; }
    }
}
