/*
 * Keeps one JSON settings row per user and user email in UserEmailSettings, and reads those rows
 * back by user or by a set of email ids.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using System;
using System.Collections.Generic;

namespace Storage.Dal.Postgre.Impl.Emails;

public sealed class UserEmailSettingsRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IUserEmailSettingsRepository
{
    public UserEmailSettings Save(UserEmailSettings item)
    {
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        // Three statements run in one command: insert only if the user/email pair is absent,
        // update Json in either case, then select the row's Id. That Id is copied to item.Id and
        // the same item is returned.
        var sql = @" INSERT INTO public.""UserEmailSettings""  (""Json"" ,""UserId"",""UserEmailId"") " +
            @"SELECT :Json,:UserId,:UserEmailId " +
            @"WHERE NOT EXISTS(SELECT ""Id"" FROM public.""UserEmailSettings"" AS c " +
            @" WHERE c.""UserId""=:UserId AND c.""UserEmailId""=:UserEmailId); " +
            @"UPDATE public.""UserEmailSettings""  SET ""Json""=:Json " +
            @" WHERE ""UserId""=:UserId AND ""UserEmailId""=:UserEmailId; " +
            @" SELECT ""Id"" FROM public.""UserEmailSettings"" AS c  " +
            @" WHERE c.""UserId""=:UserId AND c.""UserEmailId""=:UserEmailId;";
        using var db = GetConnection();
        item.Id = db.ExecuteScalar<long>(sql, item);
        return item;
    }

    public List<UserEmailSettings> GetByUser(long userId)
    {
        using var db = GetConnection();
        return [.. db.Query<UserEmailSettings>(@"SELECT ""Id"",""Json"" ,""UserId"",""UserEmailId"" FROM public.""UserEmailSettings"" WHERE ""UserId""=:userId", new { userId })];
    }

   
    public List<UserEmailSettings> GetByEmailId(List<long> emailIds)
    {
        using var db = GetConnection();
        // emailIds goes in as one array parameter that unnest expands into rows for IN, and an
        // empty list yields no rows.
        return [.. db.Query<UserEmailSettings>(@"SELECT ""Id"",""Json"" ,""UserId"",""UserEmailId"" FROM public.""UserEmailSettings"" WHERE ""UserEmailId"" IN(select unnest(:emailIds))", new { emailIds })];
    }

}
