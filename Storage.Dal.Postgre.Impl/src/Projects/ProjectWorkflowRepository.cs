/*
 * Gives callers project workflow storage through IProjectWorkflowRepository, on the storage server
 * connection.
 */
using Dapper;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;

namespace Storage.Dal.Postgre.Impl.Projects;

public sealed class ProjectWorkflowRepository : RepositoryBase,IProjectWorkflowRepository
{
    /// <summary>
    /// Passes the storage server connection key, so the base class opens its connections against
    /// that database.
    /// </summary>
    public ProjectWorkflowRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }
    public ProjectTaskWorkflow Save(ProjectTaskWorkflow item)
    {
        throw new NotImplementedException();
    }
    public List<ProjectWorkflowTemplate> GetByType(int type)
    {
        throw new NotImplementedException();
    }
}
