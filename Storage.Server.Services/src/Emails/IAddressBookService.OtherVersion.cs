/*
 * Declares address-book operations: books belonging to a User, links between books and contacts,
 * contact search and contact ensuring. Every mutating call and the rights check take the acting
 * User, while GetLinks and GetCountLinks share one AddressBookRequestData, so the list and its
 * count can be requested with the same filter. SaveLink has two overloads, one for a single link
 * and one taking bare email strings.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Addresses.Entities;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Entities;

namespace Storage.Server.Services.Emails;

    public interface IAddressBookService
    {
        bool HasRights(ICollection<long> contactIds, User user);
        ICollection<UserAddressBookLink> GetContainsContactInAdBooks(ICollection<long> ids, string email, User user);
        UserAddressBookLink GetLinkById(long id, User user);
        ICollection<Contact> Search(GetContactRequest request);
        Contact SearchContact(ContactDetails request);
        UserAddressBookLink SaveLink(UserAddressBookLink item, User currentUser);
        ICollection<UserAddressBook> GetUserAddressBooks(User user);
        bool Delete(long id, User currentUser);
        bool MoveLink(long id, long linkId, User currentUser);
        DeleteLinkResult DeleteLink(long id, User currentUser);
        UserAddressBook Save(UserAddressBook addressBook, User currentUser);
        void SaveLink(ICollection<string> linkEmails, User currentUser);
        ICollection<UserAddressBookLink> GetLinks(AddressBookRequestData request);
        long GetCountLinks(AddressBookRequestData request);
        long EnsureContact(Contact query, User user);
    }
