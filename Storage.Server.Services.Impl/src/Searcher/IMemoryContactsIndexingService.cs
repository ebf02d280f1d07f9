namespace Storage.Server.Services.Impl.Searcher
{
    /// <summary>
    /// Contacts index kept in process memory; callers test for it to tell the in-memory index from
    /// the persistent one.
    /// </summary>
    public interface IMemoryContactsIndexingService : IContactsIndexingService
    {
    }
}
