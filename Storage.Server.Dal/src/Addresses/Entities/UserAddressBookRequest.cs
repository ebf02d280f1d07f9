using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth.Entities;
using UserSortField = Storage.Server.Dal.Auth.Entities.UserSortField;

namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Объект запроса на получение ссылок в адресной книге пользователя.
    /// </summary>
    public sealed class UserAddressBookRequest
    {
        /// <summary>
        /// Идентификаторы.
        /// </summary>
        public long[]? Ids { get; set; }

        /// <summary>
        /// Строка, по которой необходимо отфильтровать результат.
        /// </summary>
        public string? Query { get; set; }

        /// <summary>
        /// Optional filters; null means the filter is not applied.
        /// </summary>
        public long[]? AddressBookIds { get; set; }

        public bool UseLike { get; set; }

        /// <summary>
        /// The user the request is made for; it must be set, since it starts as null.
        /// </summary>
        public User User { get; set; } = null!;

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
        public SortMode SortOrder { get; set; }

        public string? Email { get; set; }

        public string? Phone { get; set; }

        public List<long>? GroupIds { get; set; }

        /// <summary>
        /// Optional filter on the address book type.
        /// </summary>
        public UserAddressBookType? AddressBookType { get; set; }
    }
}
