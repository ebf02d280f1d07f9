/*
 * Reads the settings rows of a set of mailboxes in one query. The UserEmailId values are passed as
 * a table parameter, and each row's Id, Json, UserId and UserEmailId are mapped onto
 * UserEmailSettings.
 */
using Dapper;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Server.Dal.Impl.Emails;

public sealed partial class UserEmailSettingsRepository
{
    /// <summary>
    /// Settings of the given mailboxes (by UserEmailId).
    /// </summary>
    public List<UserEmailSettings> GetByEmailId(List<long> emailIds)
    {
        var script = @"SELECT [Id],[Json],[UserId],[UserEmailId] FROM [dbo].[UserEmailSettings] WHERE [UserEmailId] IN (SELECT [Id] FROM @emailIds)";
        using var connection = GetConnection();
        return connection.Query<UserEmailSettings>(script, new { emailIds = emailIds.ToLongIds(x => x) }).ToList();
    }
}
