/*
 * Binds the event email invite repository to the storage server connection, through
 * RepositoryBase, which supplies GetConnection for its queries.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Events;

namespace Storage.Server.Dal.Impl.Events
{
    public partial class EventEmailInviteRepository : RepositoryBase, IEventEmailInviteRepository
    {
        public EventEmailInviteRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }
    }
}
