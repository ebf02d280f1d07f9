using Storage.Server.Contracts.Models;
using System;
using System.Collections.Generic;

namespace Storage.Server.Dal.Auth
{
    /// <summary>
    /// Operations for listing, revoking, and tracking connection tokens.
    /// </summary>
    public interface IConnectionRepository
    {
        /// <summary>
        /// Check whether a rotated-out token is still within its grace window.
        /// </summary>
        /// <param name="token">Access token to check.</param>
        /// <param name="now">Current timestamp.</param>
        /// <param name="graceEnd">End of the grace period.</param>
        /// <returns>True if the token is still within its grace window.</returns>
        bool IsConnectionTokenActive(AccessToken token, DateTime now, DateTime graceEnd);

        /// <summary>
        /// Get connection targets (token with its own user).
        /// </summary>
        /// <param name="ids">Connection ids.</param>
        /// <returns>Connection targets.</returns>
        IEnumerable<AccessToken> GetConnectionTargets(long[] ids);

        /// <summary>
        /// Get connection targets by connection ids.
        /// </summary>
        /// <param name="connectionIds">Public connection ids.</param>
        /// <returns>Connection targets.</returns>
        IEnumerable<AccessToken> GetConnectionTargetsByKeys(Guid[] connectionIds);

        /// <summary>
        /// Atomically swap an active token for a new one.
        /// </summary>
        /// <returns>New token's DB id on success, null if old token was already retired (concurrent refresh).</returns>
        long? RotateConnectionToken(AccessToken oldToken, AccessToken newToken, DateTime graceExpiresAt);

        /// <summary>
        /// Revoke connections for a user: mark token non-revokable and delete its refresh token.
        /// </summary>
        /// <param name="userId">User identifier.</param>
        /// <param name="ids">Connection ids to revoke.</param>
        /// <param name="protectedToken">Token that must not be revoked by its own request.</param>
        /// <param name="all">True to revoke all revokable connections except the protected token.</param>
        /// <param name="includeCredentialTokens">True to also revoke Basic/Application credential-backed tokens.</param>
        void RevokeConnections(long userId, long[] ids, AccessToken protectedToken, bool all, bool includeCredentialTokens = false);

        /// <summary>
        /// Revoke connections across multiple users in a single transaction.
        /// </summary>
        /// <param name="targets">Map of userId to connection ids.</param>
        /// <param name="protectedToken">Token that must not be revoked by its own request.</param>
        /// <param name="connectionIds">Public connection ids to revoke.</param>
        void RevokeConnections(IReadOnlyDictionary<long, long[]> targets, AccessToken protectedToken, Guid[] connectionIds);

        /// <summary>
        /// Get active connections (access tokens) of the user
        /// </summary>
        /// <param name="userId">User id</param>
        /// <param name="source">Access token source</param>
        /// <returns>Active connections</returns>
        IEnumerable<ConnectionDetails> GetActiveConnections(long userId, AccessTokenSource? source);

        /// <summary>
        /// Add protocol to connection info
        /// </summary>
        /// <param name="tokenId">Token ID</param>
        /// <param name="protocol">Connection protocol</param>
        void AddConnectionProtocol(long tokenId, ConnectionProtocol protocol);
    }
}
