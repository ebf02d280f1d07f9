/*
 * Custom view data access whose constructor hands the storage server connection to RepositoryBase.
 */
using Storage.Server.Dal.CustomViews;

namespace Storage.Server.Dal.Impl.CustomViews;

public sealed partial class CustomViewRepository : RepositoryBase, ICustomViewRepository
{
    public CustomViewRepository() : base(ConstsRepositories.StorageServerConnection)
    {

    }
}
