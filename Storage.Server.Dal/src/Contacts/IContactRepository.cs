/*
 * Declares contact storage: lookups by id, phone, jid or email, paged reads, search by request,
 * batch saves returning contacts, a Union of two ids, and issuing a new jid number as a string.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Dal.Contacts;

public interface IContactRepository
{
    void UpdateAvatar(long id, long? imageId);
    List<Contact> GetAll(long? offset = null, int? size = null);
    void Delete(long id);
    Contact Get(long id, ISessionContext sessionContext = null);
    List<Contact> Get(List<long> ids, ISessionContext sessionContext = null);
    List<Contact> GetUsersByPhones(List<string> phones);
    Contact GetByPhone(string phone);
    Contact GetByJid(string jid);
    Contact GetByEmail(string email);
    List<Contact> Save(List<Contact> items);
    string GetNewJidNumber();
    List<Contact> Search(ContactSearchRequest request);
    void Union(long id, long deleteId);
}
