/*
 * Reads and writes rows of the dbo.AccessTokens table through Dapper, and each public method takes
 * its own connection from GetConnection and disposes it before returning. Lookups by Id or by
 * Token share one private helper that returns the first row or null. Deletes by Id or by Token
 * share another helper that reports whether any row went. Expiry is kept as a time, not as a
 * status change: both MarkActiveTokensAsExpired overloads move ExpiredAt to the current UTC time,
 * and GetActiveTokens counts a token only while its ExpiredAt is still later than now.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Dal.Impl.Auth;

public sealed partial class AccessTokenRepository : RepositoryBase, IAccessTokenRepository
{
    public AccessTokenRepository()
        : base(ConstsRepositories.StorageServerConnection)
    {
    }

    /// <inheritdoc/>
    public AccessToken? Get(long id)
    {
        const string sql = @"SELECT TOP (1) [Id], [UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName] FROM [dbo].[AccessTokens] WHERE [Id]=@Id";

        return Get(sql, new { id });
    }

    /// <inheritdoc/>
    public AccessToken? Get(string token)
    {
        const string sql = @"SELECT TOP (1) [Id], [UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName] FROM [dbo].[AccessTokens] WHERE [Token]=@Token";

        return Get(sql, new { token });
    }

    /// <inheritdoc/>
    public AccessToken? GetByRefreshToken(string token)
    {
        throw new NotSupportedException();
    }

    private AccessToken? Get(string sql, object param)
    {
        using var uow = GetConnection();

        // Buffering reads the row before the connection is disposed. FirstOrDefault gives null
        // when no row matches.
        return uow.Query<AccessToken>(sql, param, buffered: true).FirstOrDefault();
    }

    /// <inheritdoc/>
    public long? Add(AccessToken token)
    {
        // The trailing SELECT @@identity returns the new row's identity value in the same batch,
        // so Add returns the new Id without a second round trip.
        const string sql = "INSERT INTO [dbo].[AccessTokens]" +
                           "([UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName]) " +
                           "VALUES (@UserId, @ApplicationId, @DeviceId, @Status, @Token, @RefreshToken, @ExpiredAt, @Ip, @SystemName); " +
                           "SELECT @@identity;";

        using var uow = GetConnection();

        return uow.ExecuteScalar<long?>(sql, token);
    }

    /// <inheritdoc/>
    public bool Update(AccessToken token)
    {
        // ApplicationId, Ip and SystemName are left out of the SET list, so Update keeps their
        // stored values whatever the passed token holds.
        const string sql = "UPDATE [dbo].[AccessTokens] " +
                           "SET [UserId] = @UserId, [DeviceId] = @DeviceId, [Status] = @Status, [Token] = @Token, [RefreshToken] = @RefreshToken, [ExpiredAt] = @ExpiredAt " +
                           "WHERE [Id] = @Id";

        using var uow = GetConnection();
        // Returns true when at least one row matched @Id, and false when no row had that Id.
        return uow.Execute(sql, token) > 0;
    }

    /// <inheritdoc/>
    public bool Delete(int id)
    {
        const string sql = "DELETE FROM [dbo].[AccessTokens] WHERE [Id] = @Id";

        return this.Delete(sql, new { id });
    }

    /// <inheritdoc/>
    public bool Delete(string token)
    {
        const string sql = "DELETE FROM [dbo].[AccessTokens] WHERE [Token] = @Token";

        return this.Delete(sql, new { token });
    }

    /// <inheritdoc/>
    public void Delete(long userId)
    {
        throw new NotSupportedException();
    }

    /// <inheritdoc/>
    public void MarkActiveTokensAsExpired(long userId)
    {
        using var uow = GetConnection();

        // Only tokens that are Active and not yet expired are touched. A token expiring tomorrow
        // gets ExpiredAt = now, so it no longer passes GetActiveTokens' ExpiredAt > @now test; a
        // token that expired yesterday keeps its old time.
        uow.Execute(
            "UPDATE [dbo].[AccessTokens] SET [ExpiredAt] = @now " +
            "WHERE [UserId] = @userId AND [Status] = @status AND [ExpiredAt] > @now",
            new
            {
                now = DateTime.UtcNow,
                userId,
                status = AccessTokenStatus.Active
            },
            commandType: CommandType.Text);
    }

    private bool Delete(string sql, object param)
    {
        using var uow = GetConnection();

        return uow.Execute(sql, param) > 0;
    }

    /// <inheritdoc/>
    public DateTime? GetLastUserLogin(long userId)
    {
        // Returns the newest Timestamp across all of the user's tokens, or null when the user has
        // no token row.
        const string sql = @"SELECT TOP 1 Timestamp FROM [dbo].[AccessTokens] with(nolock) WHERE userId = @userId ORDER BY Timestamp DESC";

        using var uow = GetConnection();
        return uow.Query<DateTime?>(sql, new { userId }, buffered: true, commandType: CommandType.Text)
            .FirstOrDefault();
    }

    /// <inheritdoc/>
    public IEnumerable<AccessToken> GetActiveTokens(long userId)
    {
        string sql =
            @"	SELECT [Id], [UserId], [ApplicationId], [DeviceId], [Status], [Token], [RefreshToken], [ExpiredAt], [Ip], [SystemName], [Timestamp] " +
            $@"FROM [dbo].[AccessTokens] wiht(nolock) WHERE [UserId]=@UserId AND [ExpiredAt] > @now AND [Status] = {(int)AccessTokenStatus.Active}";

        using var uow = GetConnection();
        // buffered: true makes Dapper load every row into memory first, so the sequence can still
        // be read after the using disposes the connection.
        return uow.Query<AccessToken>(sql, new { userId, now = DateTime.UtcNow }, buffered: true, commandType: CommandType.Text);
    }

    /// <inheritdoc/>
    public void MarkActiveTokensAsExpired(IEnumerable<long> ids)
    {
        using var uow = GetConnection();

        // Unlike the per-user overload, this one does not check Status or the old ExpiredAt, so
        // every listed Id gets ExpiredAt set to the current UTC time. The SQL reads an Id column
        // from @ids.
        uow.Execute(
            @"UPDATE [dbo].[AccessTokens] SET [ExpiredAt] = @now WHERE Id IN (SELECT Id FROM @ids)",
            new 
            {
                now = DateTime.UtcNow,
                ids = ids.ToLongIds(x => x)
            },
            commandType: CommandType.Text);
    }
}
