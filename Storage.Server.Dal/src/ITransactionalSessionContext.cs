/*
 * A session context with a transaction that can be committed or rolled back, and actions
 * registered through AfterCommit.
 */
using System;

namespace Storage.Server.Dal
{
    public interface ITransactionalSessionContext : ISessionContext
    {
        bool HasActiveTransaction { get; }

        void AfterCommit(Action action);

        void Commit();

        void Rollback();
    }
}
