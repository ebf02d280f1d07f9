/*
 * Reads and writes rows of the PostgreSQL UserEmails table through Dapper. Full reads share one
 * column list and pass each row through MapUserEmail, which marks the row as owned when the
 * caller's user id matches it, and attaches connection settings. Those settings are either loaded
 * by server id from the injected server repository or built from the row's inline server columns.
 * Save picks an insert or an update by Id, and UpdateConnectionStatus writes only the status
 * groups flagged as changed. Email lookups first trim and dedupe their input in memory before one
 * array query.
 */
using System.Data;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;

namespace Storage.Dal.Postgre.Impl.Emails;

public sealed class UserEmailRepository : RepositoryBase,
    IUserEmailRepository
{
    /// <summary>
    /// Used only by MapUserEmail, once for each mapped row whose ServerId is positive, so large
    /// reads can issue many extra lookups.
    /// </summary>
    private readonly IEmailServerRepository _serverService;
    /// <summary>
    /// Shared column list for every full-row read; Dapper maps these columns by name onto
    /// UserEmailData, which MapUserEmail then converts.
    /// </summary>
    private const string Select = "SELECT \"Id\" ,\"Login\" ,\"Email\" ,\"Password\",\"UserId\",\"Timestamp\",\"ImapServer\",\"ImapConnectionType\",\"ImapPort\",\"SmtpServer\",\"SmtpPort\",\"SmtpConnectionType\",\"PopServer\",\"PopPort\",\"PopConnectionType\",\"ServerId\",\"Type\",\"ParentId\",\"EmailOrigin\",\"SmtpStatus\",\"SmtpStatusTimestamp\",\"SmtpError\",\"ImapSendStatus\",\"ImapSendStatusTimestamp\",\"ImapSendError\",\"ImapSyncStatus\",\"ImapSyncStatusTimestamp\",\"ImapSyncError\",\"PopStatus\",\"PopStatusTimestamp\",\"PopError\" FROM public.\"UserEmails\"";

    public UserEmailRepository(IConnectionProvider connectionProvider, IEmailServerRepository serverService) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
        _serverService = serverService;
    }

    public List<UserEmail> GetByIds(List<long> ids, ISessionContext? sessionContext = null)
    {
        // An empty id list returns an empty list without opening a connection; this also keeps the
        // query from ending in "IN ()".
        if (!ids.FastAny()) return new List<UserEmail>(0);
        // The ids are joined into the statement text, so [3, 7] produces WHERE "Id" IN (3,7).
        var query = Select + " WHERE \"Id\" IN (" + string.Join(",", ids) + ")";
        using IDbConnection dbConnection = GetConnection(sessionContext);
        // No user id is passed to the mapper, so AccessType is left unset on these results.
        return dbConnection.Query<UserEmailData>(query).Select(x => MapUserEmail(x)).ToList();
    }

    public List<UserEmail> GetByUserId(long userId, ISessionContext? sessionContext = null)
    {
        // The selector returns the queried id for every row, and the WHERE clause guarantees each
        // row has that UserId, so every result is marked Owner.
        return GetByUsersInternal(Select + " WHERE \"UserId\"=:userId", data => userId, new { userId = userId }, sessionContext);
    }

    public List<UserEmail> GetByUserIds(List<long> ids, ISessionContext? sessionContext = null)
    {
        // unnest expands the bound array parameter into a set, so one query covers all requested
        // users.
        const string query = Select + " WHERE \"UserId\" IN (SELECT unnest(:ids))";

        // Each row's own UserId is used as the comparison value, so every returned email is marked
        // Owner for the user it belongs to.
        return GetByUsersInternal(query, data => data.UserId, new { ids }, sessionContext);
    }

    /// <summary>
    /// Shared by both user-based reads; getUserId supplies the value that MapUserEmail compares
    /// with the row's UserId to decide ownership.
    /// </summary>
    private List<UserEmail> GetByUsersInternal(string query, Func<UserEmailData, long> getUserId, object param, ISessionContext? sessionContext = null)
    {
        using IDbConnection dbConnection = GetConnection(sessionContext);

        return dbConnection.Query<UserEmailData>(query, param).Select(x => MapUserEmail(x, getUserId(x))).ToList();
    }

    public List<UserEmail> GetShortActiveEmails()
    {
        using IDbConnection dbConnection = GetConnection();
        // The user status test sits in the join condition and the WHERE drops unmatched rows, so
        // only emails whose user has Status 1 remain. Only Id and UserId are filled on the
        // returned objects.
        return dbConnection.Query<UserEmail>(@"SELECT em.""Id"", em.""UserId"" FROM public.""UserEmails"" em LEFT JOIN public.""Users"" u ON u.""Id"" = em.""UserId"" AND u.""Status"" = 1 WHERE u.""Id"" IS NOT NULL").ToList();
    }

    /// <summary>
    /// When userId is null the lifted comparison with a long is false, so AccessType stays unset;
    /// callers pass a value only when they want ownership checked.
    /// </summary>
    private UserEmail MapUserEmail(UserEmailData x, long? userId = null)
    {
        var email = new UserEmail
        {
            Email = x.Email,
            Password = x.Password,
            Id = x.Id,
            Login = x.Login,
            UserId = x.UserId,
            Type = (EmailType)x.Type,
            ParentId = x.ParentId,
            SmtpStatus = x.SmtpStatus,
            SmtpStatusTimestamp = x.SmtpStatusTimestamp,
            SmtpError = x.SmtpError,
            ImapSendStatus = x.ImapSendStatus,
            ImapSendStatusTimestamp = x.ImapSendStatusTimestamp,
            ImapSendError = x.ImapSendError,
            ImapSyncStatus = x.ImapSyncStatus,
            ImapSyncStatusTimestamp = x.ImapSyncStatusTimestamp,
            ImapSyncError = x.ImapSyncError,
            PopStatus = x.PopStatus,
            PopStatusTimestamp = x.PopStatusTimestamp,
            PopError = x.PopError,
        };

        // Example: GetAllByEmail passes 0, so a row is marked Owner only if its UserId is 0.
        if (userId == x.UserId)
        {
            email.AccessType = Storage.Server.Contracts.AccessType.Owner; //if queried by loginUser id then set owner
        }

        //if there is completely separate connection settings, otherwise it will used customers anyway
        if (x.ServerId is > 0) email.EmailServer = _serverService.Get(x.ServerId!.Value);
        else if (!string.IsNullOrEmpty(x.ImapServer))
            email.EmailServer = new EmailServer
            {
                CustomerId = 0,
                ImapPort = x.ImapPort,
                ImapServer = x.ImapServer,
                PopPort = x.PopPort,
                PopServer = x.PopServer,
                SmtpPort = x.SmtpPort,
                SmtpServer = x.SmtpServer,
                SmtpConnectionType = x.SmtpConnectionType,
                PopConnectionType = x.PopConnectionType,
                ImapConnectionType = x.ImapConnectionType
            };

        return email;
    }

    // Makes sure the item is persisted (regardless if it was new or existing)
    public UserEmail Save(UserEmail item)
    {
        // A null item throws before any connection is opened.
        ArgumentNullException.ThrowIfNull(item, nameof(item));
        using IDbConnection dbConnection = GetConnection();

        // The insert path runs when Id is not positive and writes only these 17 columns; status
        // columns are set only by the update path. Its NOT EXISTS guard checks the passed Id, and
        // RETURNING yields the generated Id.
        string sql =
            " INSERT INTO public.\"UserEmails\"  (\"Login\" ,\"Email\" ,\"Password\",\"UserId\",\"ImapServer\",\"ImapConnectionType\",\"ImapPort\",\"SmtpServer\",\"SmtpPort\",\"SmtpConnectionType\",\"PopServer\",\"PopPort\",\"PopConnectionType\",\"ServerId\",\"Type\",\"ParentId\",\"EmailOrigin\") SELECT :Login,:Email,:Password,:UserId,:ImapServer,:ImapConnectionType,:ImapPort,:SmtpServer,:SmtpPort,:SmtpConnectionType,:PopServer,:PopPort,:PopConnectionType,:ServerId,:Type,:ParentId,:EmailOrigin WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"UserEmails\" AS c  WHERE c.\"Id\"=:Id) RETURNING \"Id\"";
        // The update path ends with SELECT :Id, so the scalar result echoes the passed Id whether
        // or not a row matched. This path does not write EmailOrigin.
        if (item.Id > 0)
            sql =
                "UPDATE public.\"UserEmails\"  SET \"Login\"=:Login ,\"Email\"=:Email ,\"Password\"=:Password,\"UserId\"=:UserId,\"ImapServer\"=:ImapServer,\"ImapConnectionType\"=:ImapConnectionType, \"ImapPort\"=:ImapPort,\"SmtpServer\"=:SmtpServer,\"SmtpPort\"=:SmtpPort,\"SmtpConnectionType\"=:SmtpConnectionType,\"PopServer\"=:PopServer,\"PopPort\"=:PopPort,\"PopConnectionType\"=:PopConnectionType,\"ServerId\"=:ServerId,\"Type\"=:Type,\"ParentId\"=:ParentId,\"SmtpStatus\"=:SmtpStatus,\"SmtpStatusTimestamp\"=:SmtpStatusTimestamp,\"SmtpError\"=:SmtpError,\"ImapSendStatus\"=:ImapSendStatus,\"ImapSendStatusTimestamp\"=:ImapSendStatusTimestamp,\"ImapSendError\"=:ImapSendError,\"ImapSyncStatus\"=:ImapSyncStatus,\"ImapSyncStatusTimestamp\"=:ImapSyncStatusTimestamp,\"ImapSyncError\"=:ImapSyncError,\"PopStatus\"=:PopStatus,\"PopStatusTimestamp\"=:PopStatusTimestamp,\"PopError\"=:PopError WHERE \"Id\"=:Id; SELECT :Id ";

        // Without an EmailServer, the server and port values are bound as nulls, while the
        // status values still come from this object.
        var parameters = item.EmailServer == null // default server
            ? new
            {
                item.Email, item.Login, item.Id, item.Password, item.UserId,
                ServerId = (long?)null, SmtpServer = (string?)null, SmtpConnectionType = (int?)null, SmtpPort = (int?)null, ImapServer = (string?)null, ImapPort = (int?)null, ImapConnectionType = (int?)null, PopConnectionType = (int?)null, PopPort = (int?)null, PopServer = (string?)null,
                item.Type, item.ParentId, item.EmailOrigin, item.SmtpStatus, item.SmtpStatusTimestamp, item.SmtpError, item.ImapSendStatus, item.ImapSendStatusTimestamp, item.ImapSendError, item.ImapSyncStatus, item.ImapSyncStatusTimestamp, item.ImapSyncError, item.PopStatus, item.PopStatusTimestamp, item.PopError
            }
            : (object)new
            {
                // With a server attached, ServerId is the server's Id, and its host, port and
                // connection-type values are also stored inline on the row.
                item.Email, item.Id, item.Login, item.Password, item.UserId, ServerId = item.EmailServer.Id, item.EmailServer.SmtpServer, item.EmailServer.SmtpConnectionType, item.EmailServer.SmtpPort, item.EmailServer.ImapServer, item.EmailServer.ImapPort, item.EmailServer.ImapConnectionType, item.EmailServer.PopConnectionType, item.EmailServer.PopPort, item.EmailServer.PopServer,
                item.Type, item.ParentId, item.EmailOrigin, item.SmtpStatus, item.SmtpStatusTimestamp, item.SmtpError, item.ImapSendStatus, item.ImapSendStatusTimestamp, item.ImapSendError, item.ImapSyncStatus, item.ImapSyncStatusTimestamp, item.ImapSyncError, item.PopStatus, item.PopStatusTimestamp, item.PopError
            };

        // The two anonymous parameter shapes differ, so the second is typed as object and both go
        // to Dapper, which binds properties by name.
        var res = dbConnection.ExecuteScalar<long>(sql, parameters);
        // Only an item that arrived with Id 0 takes the returned value; an updated item keeps its
        // own Id.
        if (item.Id == 0)
            item.Id = res;
        return item;
    }

    public void Delete(long id)
    {
        using IDbConnection dbConnection = GetConnection();
        // An id with no row deletes nothing and raises no error.
        dbConnection.Execute(@"DELETE FROM public.""UserEmails"" WHERE ""Id"" = :id", new { id });
    }

    public List<UserEmail> GetAll()
    {
        var query = Select;
        using IDbConnection dbConnection = GetConnection();
        // Reads the whole table, and each row may trigger its own server lookup during mapping.
        return dbConnection.Query<UserEmailData>(query).Select(x => MapUserEmail(x)).ToList();
    }

    public UserEmail? GetById(long id, ISessionContext? sessionContext = null)
    {
        using IDbConnection dbConnection = GetConnection(sessionContext);
        // Returns null when no row matches; AccessType is not set because no user id reaches the
        // mapper.
        var entity = dbConnection.QueryFirstOrDefault<UserEmailData>(Select + " WHERE \"Id\"=:id LIMIT 1", new { id });
        return entity != null ? MapUserEmail(entity) : null;
    }

    public UserEmail? GetByEmail(string email, long userId)
    {
        using IDbConnection dbConnection = GetConnection();
        var entity = dbConnection.QueryFirstOrDefault<UserEmailData>(Select + " WHERE \"Email\"=:email AND \"UserId\"=:userId LIMIT 1", new { email, userId });
        // The query already filters by userId, so a found row is always marked Owner.
        return entity != null ? MapUserEmail(entity, userId) : null;
    }

    public List<UserEmail> GetAllByEmail(string email)
    {
        using IDbConnection dbConnection = GetConnection();
        var entities = dbConnection.Query<UserEmailData>(Select + " WHERE \"Email\"=:email", new { email });
        // Passing 0 means ownership is set only for rows whose UserId is 0.
        return entities.Select(x => MapUserEmail(x, 0)).ToList();
    }

    public List<(long Id, string Email)>? GetIdsByEmails(List<string> emails)
    {
        // A null list returns null, while a list with nothing usable after normalizing returns an
        // empty list, so callers can tell the two cases apart.
        if (emails == null)
            return null;

        emails = NormalizeEmails(emails);

        if (!emails.FastAny())
            return [];

        var param = new { emails };

        using IDbConnection dbConnection = GetConnection();

        // Values are compared with = against stored Email values as they are, so a stored value
        // with different case or spacing from the normalized input does not match.
        const string sql = @"SELECT ""Id"", ""Email"" FROM public.""UserEmails"" WHERE ""Email"" = ANY(:emails)";

        // Dapper maps the two selected columns by position into the tuple fields.
        var rows = dbConnection.Query<ValueTuple<long, string>>(sql, param);

        return rows.ToList();
    }

    private static string? NormalizeEmail(string? email)
    {
        // Null, empty and whitespace-only values become null, and the caller skips them.
        if (string.IsNullOrWhiteSpace(email))
            return null;

        // Trim runs before ToLowerInvariantLocal, so surrounding spaces never reach the query.
        return email.Trim().ToLowerInvariantLocal();
    }

    private static List<string> NormalizeEmails(List<string> emails)
    {
        if (!emails.FastAny())
            return [];

        // normalize only what we received (and dedupe), do not do any DB queries
        var normalized = new List<string>(emails.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var e in emails)
        {
            var n = NormalizeEmail(e);
            if (string.IsNullOrWhiteSpace(n)) continue;
            if (!seen.Add(n)) continue; // dedupe
            normalized.Add(n);
        }

        return normalized;
    }

    public void UpdateConnectionStatus(UserEmailStatusHolder emailStatusHolder, ISessionContext? sessionContext)
    {
        ArgumentNullException.ThrowIfNull(emailStatusHolder, nameof(emailStatusHolder));
        // The SET clause is assembled from the changed flags. The first group writes " set ", and
        // each later group adds a comma.
        var sqlExecute = "update public.\"UserEmails\"";
        var changed = false;

        if (emailStatusHolder.SmtpStatusChanged)
        {
            sqlExecute += " set \"SmtpStatus\"=:SmtpStatus,\"SmtpStatusTimestamp\"=:SmtpStatusTimestamp,\"SmtpError\"=:SmtpError";
            changed = true;
        }

        if (emailStatusHolder.ImapSendStatusChanged)
        {
            // Example: only ImapSync and Pop changed gives "set ImapSync…,Pop… where Id=:Id", with
            // the Smtp and ImapSend columns left untouched.
            sqlExecute += !changed ? " set " : ",";
            sqlExecute += "\"ImapSendStatus\"=:ImapSendStatus,\"ImapSendStatusTimestamp\"=:ImapSendStatusTimestamp,\"ImapSendError\"=:ImapSendError";
            changed = true;
        }

        if (emailStatusHolder.ImapSyncStatusChanged)
        {
            sqlExecute += !changed ? " set " : ",";
            sqlExecute += "\"ImapSyncStatus\"=:ImapSyncStatus,\"ImapSyncStatusTimestamp\"=:ImapSyncStatusTimestamp,\"ImapSyncError\"=:ImapSyncError";
            changed = true;
        }

        if (emailStatusHolder.PopStatusChanged)
        {
            sqlExecute += !changed ? " set " : ",";
            sqlExecute += "\"PopStatus\"=:PopStatus,\"PopStatusTimestamp\"=:PopStatusTimestamp,\"PopError\"=:PopError";
            changed = true;
        }

        var email = emailStatusHolder.Email;
        // With no flag set, no statement is built further and no connection is opened.
        if (changed)
        {
            sqlExecute += " where \"Id\"=:Id";
            // Every status value is bound, even for groups left out of the SQL. The values come
            // from the holder's Email, not from the holder itself.
            var parameters = new { email.Id, email.SmtpStatus, email.SmtpStatusTimestamp, email.SmtpError, email.ImapSendStatus, email.ImapSendStatusTimestamp, email.ImapSendError, email.ImapSyncStatus, email.ImapSyncStatusTimestamp, email.ImapSyncError, email.PopStatus, email.PopStatusTimestamp, email.PopError };

            using IDbConnection dbConnection = GetConnection(sessionContext);
            dbConnection.Execute(sqlExecute, parameters);
        }
    }
}
