using Storage.Server.Contracts.Addresses;

namespace Storage.Server.Dal.Addresses.Entities
{
    /// <summary>
    /// Связка пользователя или группы
    /// с контактом из адресной книги
    /// </summary>
    public class UserAddressBookLink
    {
        /// <summary>
        /// Идентификатор Id записи
        /// </summary>
        public long? Id { get; set; }

        /// <summary>
        /// Идентификатор пользователя
        /// </summary>
        public long? UserId { get; set; }

        /// <summary>
        /// Идентификатор группы
        /// </summary>
        public long? GroupId { get; set; }

        /// <summary>
        /// Идентификатор контакта
        /// </summary>
        public long ContactId { get; set; }

        /// <summary>
        /// Идентификатор списка адресной книги
        /// </summary>
        public long? AddressBookId { get; set; }

        /// <summary>
        /// Флаг того, что это групповой контакт
        /// или обычный которого добавили в группу
        /// </summary>
        public bool IsGroup { get; set; }

        /// <summary>
        /// Идентификатор родительского элемента
        /// </summary>
        public long ParentGroupId { get; set; }

        /// <summary>
        /// Привести к модели доступной для отображения пользователю
        /// </summary>
        /// <returns>Модель связки</returns>
        public Link Cast()
        {
            // UserId and GroupId are not copied, so the display model carries neither of them.
            return new()
            {
                Id = Id,
                ContactId = ContactId,
                AddressBookId = AddressBookId,
                ParentGroupId = ParentGroupId,
                IsGroup = IsGroup,
            };
        }
    }
}
