/*
 * Opens a transactional session on a named connection, with isolation defaulting to ReadCommitted.
 */
using System.Data;

namespace Storage.Server.Dal
{
    public interface ITransactionalSessionProvider
    {
        ITransactionalSessionContext BeginTransaction(string connectionName, IsolationLevel isolationLevel = IsolationLevel.ReadCommitted);
    }
}
