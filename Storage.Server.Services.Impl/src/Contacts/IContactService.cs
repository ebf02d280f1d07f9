/*
 * Contact lookups by id, phone, e-mail or search request, plus batch save, avatar updates by image
 * id and Union over a kept id and a deleteId; id lookups accept an optional session context.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal;
using Storage.Server.Dal.Contacts;

namespace Storage.Server.Services.Impl.Contacts;

public interface IContactService
{
    List<Contact> GetByIds(List<long> ids, ISessionContext sessionContext = null);

    void UpdateAvatar(long id, long? imageId);

    List<Contact> Save(List<Contact> items);

    List<Contact> Search(ContactSearchRequest request);

    Contact GetByPhone(string phone);
    
    Contact GetByEmail(string email);

    string GetNewJidNumber();

    Contact GetById(long id, ISessionContext sessionContext = null);

    void Union(long id, long deleteId);
}
