/*
 * Declares data access for federation server records (FederationServerEntity). It covers the
 * node's own record, looked up by node or by customer, and peer records, looked up by local id or
 * by Guid Uid. It also covers inserts, updates and deletes, and two per-server handles for sync
 * coordination. Once InsertAsync returns the long id, the writes that target one row (state,
 * export scope, import scope version, delete) address it by that id. Every method is asynchronous
 * and takes an optional CancellationToken.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Server.Dal.Federation;

public interface IFederationServerRepository
{
    Task<FederationServerEntity> GetSelfAsync(CancellationToken cancellationToken = default);
    Task<FederationServerEntity> GetSelfByCustomerAsync(int customerId, CancellationToken cancellationToken = default);
    Task<FederationServerEntity> GetLegacySelfAsync(CancellationToken cancellationToken = default);
    Task<Guid?> GetCustomerUidAsync(int customerId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FederationServerEntity>> GetActiveAsync(CancellationToken cancellationToken = default);
    Task<FederationServerEntity> GetByIdAsync(long id, CancellationToken cancellationToken = default);
    Task<FederationServerEntity> GetByUidAsync(Guid uid, CancellationToken cancellationToken = default);
    Task<long> InsertAsync(FederationServerEntity server, CancellationToken cancellationToken = default);
    Task UpdateStateAsync(long id, FederationServerState state, DateTime? lastContactAt, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FederationServerEntity>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FederationServerEntity>> GetByCustomerAsync(int customerId, CancellationToken cancellationToken = default);
    Task UpdateAsync(FederationServerEntity server, CancellationToken cancellationToken = default);
    Task DeleteAsync(long id, CancellationToken cancellationToken = default);
    Task UpsertSelfAsync(FederationServerEntity self, CancellationToken cancellationToken = default);
    Task UpdateExportScopeAsync(long id, string exportScopeJson, CancellationToken cancellationToken = default);
    /// <summary>
    /// GetOwnCustomerTreeAsync returns FederationCustomerNode rows starting from rootCustomerId,
    /// while GetByCustomerAsync returns server records for one customer.
    /// </summary>
    Task<IReadOnlyList<FederationCustomerNode>> GetOwnCustomerTreeAsync(int rootCustomerId, CancellationToken cancellationToken = default);
    /// <summary>
    /// TryAcquireSyncLockAsync tags its per-server handle with a holder string, which
    /// GetSyncLockHolderAsync reads back for the same serverId. The result is an IAsyncDisposable,
    /// so the caller ends its hold by disposing it.
    /// </summary>
    Task<IAsyncDisposable> TryAcquireSyncLockAsync(long serverId, string holder, CancellationToken cancellationToken = default);
    Task<string> GetSyncLockHolderAsync(long serverId, CancellationToken cancellationToken = default);
    /// <summary>
    /// TryAcquireSyncWaitAsync is a second disposable per-server handle, with no holder string.
    /// IsSyncWaitRequestedAsync answers with a bool for the same serverId.
    /// </summary>
    Task<IAsyncDisposable> TryAcquireSyncWaitAsync(long serverId, CancellationToken cancellationToken = default);
    Task<bool> IsSyncWaitRequestedAsync(long serverId, CancellationToken cancellationToken = default);
    Task SetImportScopeVersionAsync(long id, long version, CancellationToken cancellationToken = default);
}
