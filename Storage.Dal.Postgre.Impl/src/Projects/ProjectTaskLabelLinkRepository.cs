/*
 * Repository for project task label links, wired to the storage server connection through
 * RepositoryBase.
 */
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;

namespace Storage.Dal.Postgre.Impl.Projects;

public sealed partial class ProjectTaskLabelLinkRepository : RepositoryBase, IProjectTaskLabelLinkRepository
{
    public ProjectTaskLabelLinkRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
        ConstsRepositories.StorageServerConnection)
    {
    }
}
