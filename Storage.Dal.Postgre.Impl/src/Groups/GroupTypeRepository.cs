/*
 * Binds the group type repository to the storage server connection through the shared base class.
 */
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Groups;

public partial class GroupTypeRepository : RepositoryBase, IGroupTypeRepository
{
    public GroupTypeRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }
}
