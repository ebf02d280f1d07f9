/*
 * Models a contact's entry in a user address book, a holder of work and mobile phone lists, and a
 * slimmer link model with ids, flags, groups and contact details. The entry keeps its own name
 * parts and contact fields beside the linked ContactDetails. It builds a display name from those
 * name parts and falls back to the email.
 */
using Storage.Server.Contracts.Chat.V2.Contacts;
using System.Linq;

namespace Storage.Server.Dal.Addresses.Entities
{
    public sealed class UserAddressBookLink
    {
        /// <summary>
        /// Идентификатор ссылки в адресной книге
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// FirstName, MiddleName and Surname feed GetFullName; Name is stored separately and is not
        /// used there.
        /// </summary>
        public string? FirstName { get; set; }

        public string? MiddleName { get; set; }

        public string? Surname { get; set; }
        
        /// <summary>
        /// Идентификатор адресной книги
        /// </summary>
        public long AddressBookId { get; set; }

        /// <summary>
        /// Идентификатор контакта
        /// </summary>
        public long ContactId { get; set; }

        public bool IsFavorite { get; set; }

        public bool IsPersonal { get; set; }

        public ContactDetails? Contact { get; set; }

        public string? Position { get; set; }

        public string? Address { get; set; }

        public string? About { get; set; }

        public string? Department { get; set; }

        public string? Company { get; set; }

        public string? Email { get; set; }

        public string? PhoneNumbers { get; set; }

        public string? LocalPhone { get; set; }

        public DateTime? BirthDate { get; set; }

        public long OwnerId { get; set; }

        public DateTime? Timestamp { get; set; }

        public DateTime? CreatedAt { get; set; }

        /// <summary>
        /// Defaults to null!, so the list must be assigned before it is read.
        /// </summary>
        public List<long> GroupIds { get; set; } = null!;

        /// <summary>
        /// Joins Surname, FirstName and MiddleName with single spaces, skipping null or empty
        /// parts: Surname "Ivanov", FirstName "Petr" and MiddleName null give "Ivanov Petr".
        /// </summary>
        public string GetFullName()
        {
            var parts = new List<string>();

            if (!string.IsNullOrEmpty(Surname))
            {
                parts.Add(Surname);
            }

            if (!string.IsNullOrEmpty(FirstName))
            {
                parts.Add(FirstName);
            }

            if (!string.IsNullOrEmpty(MiddleName))
            {
                parts.Add(MiddleName);
            }

            // With no name part set, it falls back to Email, which can itself be null despite the
            // string return type.
            return parts.Any() ? string.Join(" ", parts) : Email;
        }
    }

    /// <summary>
    /// Groups a contact's work and mobile phone numbers; either list may be null.
    /// </summary>
    public sealed class UserAddressBookLinkContactContainer
    {
        public List<string>? WorkPhone { get; set; }

        public List<string>? MobilePhone { get; set; }
    }

    /// <summary>
    /// Модель для работы с ссылками
    /// </summary>
    public sealed class UserAddressBookLinkModel
    {
        /// <summary>
        /// Уникальный идентификатор ссылки
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Имя для отображения
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// Идентификатор адресной книги
        /// </summary>
        public long AddressBookId { get; set; }

        /// <summary>
        /// Идентификатор контакта
        /// </summary>
        public long ContactId { get; set; }

        public bool IsPersonal { get; set; }

        public bool IsFavorite { get; set; }

        /// <summary>
        /// Also defaults to null!, so it must be assigned before it is read.
        /// </summary>
        public List<long> GroupIds { get; set; } = null!;

        public ContactDetails? Contact { get; set; }
    }
}
