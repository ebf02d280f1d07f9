/*
 * Binds the event counter-proposal repository to the storage server connection, through
 * RepositoryBase, which supplies GetConnection.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events;

namespace Storage.Server.Dal.Impl.Events
{
    public partial class EventCounterProposalRepository : RepositoryBase, IEventCounterProposalRepository
    {
        public EventCounterProposalRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }
    }
}
