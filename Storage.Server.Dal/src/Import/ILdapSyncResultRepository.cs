using System.Collections.Generic;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Dal.Import;

/// <summary>
/// Results of LDAP synchronisation tasks.
/// </summary>
public interface ILdapSyncResultRepository
{
    void Add(IReadOnlyCollection<LdapSyncResult> results);

    LdapSyncResultPage Get(int customerId, long taskId, LdapSyncResultKind kind, string search, int offset, int count);

    /// <summary>
    /// Number of results of the task per kind.
    /// </summary>
    IReadOnlyDictionary<LdapSyncResultKind, int> Count(int customerId, long taskId);
}
