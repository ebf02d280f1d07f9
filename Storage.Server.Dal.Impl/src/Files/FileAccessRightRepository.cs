/*
 * Declares a sealed repository whose only code hands a shared connection constant to its base
 * class.
 */
using Storage.Server.Dal.Files;

namespace Storage.Server.Dal.Impl.Files;

public sealed class FileAccessRightRepository : RepositoryBase, IFileAccessRightRepository
{
    public FileAccessRightRepository() : base(ConstsRepositories.StorageServerConnection)
    {
    }
}
