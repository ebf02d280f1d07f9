/*
 * Declares storage for user address books and the links that tie contacts to them. Books are
 * saved, read per user or by ids, and deleted. Links are saved, found by id, contact, ids or
 * request, deleted in bulk, and moved from one contact id to another.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Addresses.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.Addresses
{
    public interface IUserAddressBookRepository
    {
        List<UserAddressBookLink> GetLinkByContactIds(ICollection<long> ids, ICollection<long> addressBookIds);

        UserAddressBookLink GetLink(long id);

        UserAddressBook Save(UserAddressBook item);

        List<UserAddressBook> GetUser(User user);

        void Delete(long id);

        List<UserAddressBook> GetByIds(ICollection<long> ids);

        UserAddressBookLink SaveLink(UserAddressBookLink link);

        List<UserAddressBookLink> GetLinks(UserAddressBookRequest request);

        List<UserAddressBookLink> GetLinkByIds(List<long> ids);

        void DeleteLinks(List<long> ids);

        void UpdateLinks(long contactId, long newContactId);
    }
}
