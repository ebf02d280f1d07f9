/*
 * Wraps an IDbConnection together with its connection name and can be disposed.
 */
using System;
using System.Data;

namespace Storage.Server.Dal
{
    public interface IDbConnectionContainer : IDisposable
    {
        string ConnectionName { get; }
        IDbConnection Connection { get; }
    }
}
