/*
 * Binds the generic view repository to the storage server connection through RepositoryBase.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Views;
using Storage.Server.Dal.GenericViews;

namespace Storage.Server.Dal.Impl.GenericViews
{
    public sealed partial class GenericViewRepository : RepositoryBase, IGenericViewRepository
    {
        public GenericViewRepository() : base(ConstsRepositories.StorageServerConnection)
        { }
    }
}
