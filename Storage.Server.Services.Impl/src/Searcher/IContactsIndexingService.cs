/*
 * Contract for a contact index: index or delete lists of contacts, drop and recreate the index,
 * and search it with a query string, getting back long values.
 */
namespace Storage.Server.Services.Impl.Searcher
{
    public interface IContactsIndexingService
    {
        void Index(System.Collections.Generic.List<Storage.Server.Contracts.Entities.Contact> contacts);

        void Delete(System.Collections.Generic.List<Storage.Server.Contracts.Entities.Contact> contacts);

        void DropAndCreate();

        System.Collections.Generic.List<long> Search(string query);
    }
}
