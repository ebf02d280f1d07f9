/*
 * Declares storage for user sessions and access tokens: adding a token under an optional session
 * cap, checking, rotating, and revoking sessions.
 */
using System;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Auth;

public interface IUserSessionRepository
{
    long AddSessionToken(UserSession session, AccessToken token, int? maximumSessionCount);
    UserSession GetSessionByTokenId(long tokenId);
    bool IsCurrentSessionTokenActive(AccessToken token, DateTime now);
    /// <summary>
    /// Returns long?, so callers must handle a null result.
    /// </summary>
    long? RotateToken(AccessToken oldToken, AccessToken newToken, DateTime now, long expectedSessionId, DateTime refreshedExpiresAt);
    void RevokeSession(long sessionId, DateTime now);
    void RevokeOtherSessions(long userId, long? currentSessionId, DateTime now);
}
