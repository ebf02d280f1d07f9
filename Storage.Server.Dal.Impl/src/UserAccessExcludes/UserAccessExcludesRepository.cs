/*
 * Ties the repository behind IUserAccessExcludesRepository to one connection by passing
 * ConstsRepositories.StorageServerConnection to the RepositoryBase constructor.
 */
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserAccessExcludes;
using System.Collections.Concurrent;
using System.Data.SqlClient;

namespace Storage.Server.Dal.Impl.UserAccessExcludes
{
    /// <summary>
    /// Has no members beyond the connection to StorageServerConnection.
    /// </summary>
    public sealed partial class UserAccessExcludesRepository : RepositoryBase, IUserAccessExcludesRepository
    {
        /// <summary>
        /// Takes no arguments, so callers cannot choose another connection, and every instance uses
        /// the same StorageServerConnection value.
        /// </summary>
        public UserAccessExcludesRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }
    }
}
