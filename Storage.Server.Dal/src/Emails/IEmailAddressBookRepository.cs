/*
 * Declares address book entries saved in batches, found by owner and like string, deleted per
 * user.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.Emails;

public interface IEmailAddressBookRepository
{
    void Save(List<EmailAddressBook> items);
    List<EmailAddressBook> Get(long ownerId, string like);
    void Delete(ICollection<long> ids, long userId);
}
