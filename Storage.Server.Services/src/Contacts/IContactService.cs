/*
 * Contract for contacts: reading by id or ids with an optional session context, lookup by phone,
 * jid or email, search, saving, avatar update, issuing a new jid number, and Union, which takes an
 * id and a deleteId.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal;
using Storage.Server.Dal.Contacts;

#nullable enable
namespace Storage.Server.Services.Contacts;

public interface IContactService {
    List<Contact> Get(List<long> ids, ISessionContext? sessionContext = null);
    void UpdateAvatar(long id, long? imageId);
    List<Contact> Save(List<Contact> items);
    List<Contact> Search(ContactSearchRequest request);
    Contact GetByPhone(string phone);
    Contact GetByJid(string jid);
    Contact GetByEmail(string email);
    string GetNewJidNumber();
    Contact Get(long id, ISessionContext? sessionContext = null);
    void Union(long id, long deleteId);
}
