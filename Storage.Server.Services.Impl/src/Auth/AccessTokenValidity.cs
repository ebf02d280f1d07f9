/*
 * Decides whether an access token's status still allows use, and gives the short expiry that a
 * token keeps after it has been replaced by a refresh.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Impl.Auth;

public static class AccessTokenValidity
{
    public static readonly TimeSpan RefreshGracePeriod = TimeSpan.FromSeconds(30);

    public static bool IsStatusAcceptable(AccessToken token, DateTime now)
    {
        if (token == null)
        {
            return false;
        }

        if (token.Status == AccessTokenStatus.Active)
        {
            return true;
        }

        // A token refreshed at time t expires at t+30s, so a check at t+10s passes, and any expiry
        // further than 30 seconds ahead fails.
        return token.Status == AccessTokenStatus.Refreshed &&
            token.ExpiredAt > now && token.ExpiredAt <= now.Add(RefreshGracePeriod);
    }

    public static DateTime GetRefreshedExpiration(DateTime now)
    {
        return now.Add(RefreshGracePeriod);
    }
}
