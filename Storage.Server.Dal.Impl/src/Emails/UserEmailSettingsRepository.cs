/*
 * Keeps a JSON settings row per user in UserEmailSettings. Save inserts or updates based on Id and
 * writes the key back, and GetByUser lists the user's rows.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using System.Linq;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class UserEmailSettingsRepository : RepositoryBase, IUserEmailSettingsRepository
{
    public UserEmailSettingsRepository() : base(ConstsRepositories.StorageServerConnection)
    {

    }

    public UserEmailSettings Save(UserEmailSettings item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        // The NOT EXISTS guard prevents a second row for the same UserId, and the trailing SELECT
        // returns that user's existing Id when the insert is skipped.
        var script =
            @" INSERT INTO [dbo].[UserEmailSettings]  ([Json],[UserId]) SELECT @Json,@UserId WHERE NOT EXISTS(SELECT [Id] FROM [dbo].[UserEmailSettings] AS c  WHERE c.[UserId]=@UserId); SELECT [Id] FROM [dbo].[UserEmailSettings] AS c   WHERE c.[UserId]=@UserId";
        // Matching on both Id and UserId leaves other users' rows unchanged; SELECT @Id returns
        // the given Id whether or not a row was updated.
        var update =
            "UPDATE [dbo].[UserEmailSettings]  SET [Json]=@Json   WHERE [Id]=@Id AND [UserId]=@UserId; SELECT @Id ";

        using var connection = GetConnection();
        var scr = script;

        if (item.Id > 0)
        {
            scr = update;
        }

        item.Id = connection.ExecuteScalar<long>(scr, new { item.Id, item.UserId, item.Json });
        return item;
    }

    public List<UserEmailSettings> GetByUser(long userId)
    {
        var script = @"SELECT [Id],[Json], [UserId] FROM [dbo].[UserEmailSettings] WHERE [UserId]=@userId";

        using var connection = GetConnection();
        // Returns an empty list when the user has no settings row.
        return connection.Query<UserEmailSettings>(script, new { userId }).ToList();
    }
}
