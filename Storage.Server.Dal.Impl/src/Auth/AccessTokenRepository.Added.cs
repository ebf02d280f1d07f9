/*
 * Adds a capped read of a user's active tokens, newest first, alongside the unlimited
 * GetActiveTokens.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.Impl.Auth;

public sealed partial class AccessTokenRepository
{
    /// <summary>
    /// The newest active tokens of the user, at most <paramref name="limit"/> of them; active as in
    /// <see cref="GetActiveTokens(long)"/>.
    /// </summary>
    public IEnumerable<AccessToken> GetActiveTokens(long userId, int limit)
    {
        // A limit below one throws before any connection is opened.
        if (limit < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(limit));
        }

        // With ORDER BY [Id] DESC the TOP keeps the highest Ids. For example, limit 2 over Ids 3,
        // 8 and 5 returns 8 and then 5.
        string sql =
            @"	SELECT TOP (@limit) [Id], [UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName], [Timestamp] " +
            $@"FROM [dbo].[AccessTokens] with(nolock) WHERE [UserId]=@userId AND [ExpiredAt] > @now AND [Status] = {(int)AccessTokenStatus.Active} ORDER BY [Id] DESC";

        using var uow = GetConnection();
        // Buffered reading loads every row before the connection is disposed on return.
        return uow.Query<AccessToken>(sql, new { userId, limit, now = DateTime.UtcNow }, buffered: true, commandType: CommandType.Text);
    }
}
