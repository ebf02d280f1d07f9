/*
 * Declares reads of federated snapshots for users, roles, customers and contacts. Single snapshots
 * are read by Guid Uid, and users can also be read by local id. Set-wide operations are keyed by a
 * short entityType and a collection of customer ids. Paged lists share a keyset shape: afterId is
 * the last id already seen and limit caps the page size.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Server.Dal.Federation;

public interface IFederationSnapshotRepository
{
    Task<FederatedUserSnapshot> GetUserSnapshotByUidAsync(Guid uid, CancellationToken cancellationToken = default);
    Task<FederatedRoleSnapshot> GetRoleSnapshotByUidAsync(Guid uid, CancellationToken cancellationToken = default);
    Task<FederatedUserSnapshot> GetUserSnapshotByLocalIdAsync(long id, CancellationToken cancellationToken = default);
    Task<long?> GetLocalUserIdByUidAsync(Guid uid, CancellationToken cancellationToken = default);
    Task<FederatedCustomerSnapshot> GetCustomerSnapshotByUidAsync(Guid uid, CancellationToken cancellationToken = default);
    Task<FederatedContactSnapshot> GetContactSnapshotByUidAsync(Guid uid, CancellationToken cancellationToken = default);
    /// <summary>
    /// MaterializeUidsAsync returns an int count and takes the same entityType and customerIds
    /// inputs as the subtree and scope methods below.
    /// </summary>
    Task<int> MaterializeUidsAsync(short entityType, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// ListSubtreeAsync pages (SubjectUid, Id) rows. For example, the first call passes afterId 0
    /// and limit 500, and the next call passes the last row's Id as afterId.
    /// </summary>
    Task<IReadOnlyList<FederationSnapshotIdRow>> ListSubtreeAsync(short entityType, IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// CountSubtreeAsync and CountScopeAsync take identical inputs and return long counts.
    /// IsInScopeAsync checks a single Uid against the same customerIds.
    /// </summary>
    Task<long> CountSubtreeAsync(short entityType, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default);
    Task<long> CountScopeAsync(short entityType, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default);
    Task<bool> IsInScopeAsync(short entityType, Guid uid, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FederatedUserSnapshot>> ListUsersFullAsync(IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FederatedRoleSnapshot>> ListRolesFullAsync(IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FederatedCustomerSnapshot>> ListCustomersFullAsync(IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FederatedContactSnapshot>> ListContactsFullAsync(IReadOnlyCollection<long> customerIds, long afterId, int limit, CancellationToken cancellationToken = default);
}
