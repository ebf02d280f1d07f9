/*
 * Reads and upserts the FederationUserTokenEntity kept for a pair of local user id and federation
 * server id. GetAsync takes both keys, and UpsertAsync takes the whole entity.
 */
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Server.Dal.Federation;

public interface IFederationUserTokenRepository
{
    Task<FederationUserTokenEntity> GetAsync(long userId, long serverId, CancellationToken cancellationToken = default);
    Task UpsertAsync(FederationUserTokenEntity token, CancellationToken cancellationToken = default);
}
