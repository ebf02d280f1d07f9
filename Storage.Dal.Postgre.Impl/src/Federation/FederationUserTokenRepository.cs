/*
 * Stores and reads federation tokens in the FederationUserTokens table, one row for each (UserId,
 * ServerId) pair. GetAsync reads a pair's access token, refresh token and expiry. UpsertAsync
 * inserts the row or overwrites those three fields, so repeated writes for a pair replace each
 * other rather than pile up.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Dal.Postgre.Impl.Federation
{
    /// <summary>
    /// Token lifecycle persistence.
    /// </summary>
    public sealed class FederationUserTokenRepository : RepositoryBase, IFederationUserTokenRepository
    {
        public FederationUserTokenRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Returns null when no row exists for this user and server. UpdatedAt is not selected, so
        /// it never reaches the returned entity.
        /// </summary>
        public async Task<FederationUserTokenEntity> GetAsync(long userId, long serverId, CancellationToken cancellationToken = default)
        {
            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            const string sql =
                "SELECT \"UserId\", \"ServerId\", \"AccessToken\", \"RefreshToken\", \"ExpiresAt\" " +
                "  FROM public.\"FederationUserTokens\" " +
                " WHERE \"UserId\" = :UserId AND \"ServerId\" = :ServerId LIMIT 1;";

            return await connection.QuerySingleOrDefaultAsync<FederationUserTokenEntity>(
                new CommandDefinition(sql, new { UserId = userId, ServerId = serverId }, cancellationToken: cancellationToken))
                .ConfigureAwait(false);
        }

        public async Task UpsertAsync(FederationUserTokenEntity token, CancellationToken cancellationToken = default)
        {
            using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
            // In PostgreSQL, ON CONFLICT (UserId, ServerId) needs a unique constraint or index on
            // that pair. On a conflict, EXCLUDED holds the rejected insert's values, so the access
            // token, refresh token and expiry are all replaced. UpdatedAt is stamped from the
            // database clock in UTC on both paths and never taken from the entity.
            const string sql =
                "INSERT INTO public.\"FederationUserTokens\" (\"UserId\", \"ServerId\", \"AccessToken\", \"RefreshToken\", \"ExpiresAt\", \"UpdatedAt\") " +
                "VALUES (:UserId, :ServerId, :AccessToken, :RefreshToken, :ExpiresAt, timezone('utc', now())) " +
                "ON CONFLICT (\"UserId\", \"ServerId\") DO UPDATE SET " +
                "  \"AccessToken\" = EXCLUDED.\"AccessToken\", " +
                "  \"RefreshToken\" = EXCLUDED.\"RefreshToken\", " +
                "  \"ExpiresAt\" = EXCLUDED.\"ExpiresAt\", " +
                "  \"UpdatedAt\" = timezone('utc', now());";

            // The anonymous object binds exactly the five parameters the SQL names, so other
            // entity properties are not sent.
            await connection.ExecuteAsync(new CommandDefinition(sql, new
            {
                token.UserId, token.ServerId, token.AccessToken, token.RefreshToken, token.ExpiresAt
            }, cancellationToken: cancellationToken)).ConfigureAwait(false);
        }
    }
}
