using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Addresses.Entities;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Entities;

namespace Storage.Server.Services.Emails;

/// <summary>
/// Address book operations. Every method that changes data takes the acting user, so rights are
/// checked against that user.
/// </summary>
public interface IAddressBookService
{
    /// <summary>
    /// Reports whether the user has rights over the whole set of contacts given.
    /// </summary>
    bool HasRights(ICollection<long> contactIds, User user);
    /// <summary>
    /// Finds the user's address book links that hold a contact matching the ids or the email.
    /// </summary>
    ICollection<UserAddressBookLink> GetContainsContactInAdBooks(ICollection<long> ids, string email, User user);
    UserAddressBookLink GetLinkById(long id, User user);
    ICollection<Contact> Search(GetContactRequest request);

    /// <summary>
    /// Поиск контакта по id или данным пользователя.
    /// Если контакт не найден, он будет автоматически создан,
    /// если пользователь имеет соответствующее право.
    /// </summary>
    Contact SearchContact(ContactDetails request);

    /// <summary>
    /// This overload saves one link. The overload below takes plain email addresses and returns
    /// nothing.
    /// </summary>
    UserAddressBookLink SaveLink(UserAddressBookLink item, User currentUser);
    ICollection<UserAddressBook> GetUserAddressBooks(User user);
    bool Delete(long id, User currentUser);
    /// <summary>
    /// Both ids are longs, so swapping the arguments still compiles; keep the argument order as
    /// declared.
    /// </summary>
    bool MoveLink(long id, long linkId, User currentUser);
    
    /// <summary>
    /// Удаляет связь и контакт, если на него нет ссылок.
    /// В базе электронной почты запрещено удалять контакт с типом Email, если на него ссылается получател.
    /// </summary>
    DeleteLinkResult DeleteLink(long id, User currentUser);

    UserAddressBook Save(UserAddressBook addressBook, User currentUser);
    /// <summary>
    /// Creates links from bare email addresses for the current user; no links come back to the
    /// caller.
    /// </summary>
    void SaveLink(ICollection<string> linkEmails, User currentUser);
    ICollection<UserAddressBookLink> GetLinks(AddressBookRequestData request);
    /// <summary>
    /// Takes the same request type as GetLinks, so a count can be paired with the page it
    /// describes.
    /// </summary>
    long GetCountLinks(AddressBookRequestData request);

    /// <summary>
    /// Добавление контакта в глобальную адресную книгу.
    /// Создает учетную запись в базе электронной почты, если таковая не найдена.
    /// </summary>
    /// <returns>Запись адреса</returns>
    long EnsureContact(Contact query, User user);
}
