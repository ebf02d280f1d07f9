/*
 * Declares a repository with no members of its own here, built on the storage server connection.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Core;

namespace Storage.Server.Dal.Impl.Core;

public sealed partial class EntityLifetimeRepository : RepositoryBase, IEntityLifetimeRepository
{
	public EntityLifetimeRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}
}
