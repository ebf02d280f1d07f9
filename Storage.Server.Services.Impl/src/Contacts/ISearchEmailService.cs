/*
 * E-mail search contract: DropAndCreate resets the store, Indexing takes messages, and Search
 * returns long ids for a SearchEmailContext.
 */
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Impl.Contacts;

public interface ISearchEmailService
{
    void DropAndCreate();
    
    List<long> Search(SearchEmailContext context);
    
    void Indexing(ICollection<EmailMessage> items);
}
