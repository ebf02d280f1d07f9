/*
 * A disposable session that hands out connection containers by connection name.
 */
using System;

namespace Storage.Server.Dal
{
    public interface ISessionContext : IDisposable
    {
        IDbConnectionContainer Get(string name);
    }
}
