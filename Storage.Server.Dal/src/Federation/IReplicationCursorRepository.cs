/*
 * Keeps one long cursor per source server. GetLastAppliedIdAsync reads it for sourceServerId, and
 * SetLastAppliedIdAsync stores a new value.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Dal.Federation;

public interface IReplicationCursorRepository
{
    Task<long> GetLastAppliedIdAsync(long sourceServerId, CancellationToken cancellationToken = default);
    Task SetLastAppliedIdAsync(long sourceServerId, long lastAppliedId, CancellationToken cancellationToken = default);
}
