/*
 * Stores and queries user notifications in PostgreSQL through Dapper, and each method opens its
 * own connection from the base class and disposes it before returning. Rows in Notifications hold
 * the content, NotificationUsers rows link one notification to one user with a per-user state and
 * view source, and NotificationReads keeps one read date per user. Save has to run before Link,
 * because Link reads the NotificationId that Save writes back onto each item. SaveReaction writes
 * a deduplication marker, the notification and its user link in a single statement keyed by a
 * reaction id. The user feed and the unread count always accept Site as a view source and add at
 * most one more.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using System.Data;
using NotificationState = Storage.Server.Contracts.Notifications.NotificationState;

namespace Storage.Dal.Postgre.Impl.Notifications;

public sealed class NotificationRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), INotificationRepository
{
    /// <summary>
    /// Inserts one row per item, one round trip each, and writes the generated Id back onto the
    /// same objects. The returned list is the input list itself, so a caller holding either
    /// reference sees the ids. An empty list runs no insert.
    /// </summary>
    public List<NotificationInfo> Save(List<NotificationInfo> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        using var con = GetConnection();

        foreach (var item in items)
        {
            var param = new
            {
                item.Date,
                item.SourceUserId,
                item.SourceUserName,
                Source = (int)item.Source,
                Type = (int)item.Type,
                item.Json
            };

            const string contact = @"INSERT INTO public.""Notifications""(""Date"", ""SourceUserId"", ""SourceUserName"", ""Source"", ""Type"", ""Json"") 
VALUES(:date, :sourceUserId ,:sourceUserName,  :source, :type, :json) RETURNING ""Id"";";

            // RETURNING "Id" makes ExecuteScalar yield the key Postgres generated for this row.
            item.NotificationId = con.ExecuteScalar<long>(contact, param, commandType: CommandType.Text);
        }

        return items;
    }

    /// <summary>
    /// Builds one multi-row INSERT from every user paired with every item, so 2 users and 3 items
    /// give 6 rows, each Unread and carrying that user's ViewSource. Null or empty input on either
    /// side returns an empty list without opening a connection. The returned values are the new
    /// NotificationUsers ids, not notification ids.
    /// </summary>
    public List<long> Link(List<NotificationInfo> items, List<UserNotificationTarget> targetUsers)
    {
        if (items == null || targetUsers == null || !targetUsers.FastAny() || !items.FastAny())
        {
            return new List<long>(0);
        }

        var values = new List<string>();

        foreach (var user in targetUsers)
        {
            foreach (var item in items)
            {
                // The values are inlined as literals rather than bound, and every one is a number
                // or an enum cast to int. NotificationId must already hold the key set by Save.
                values.Add($"({user.UserId},{item.NotificationId},{(int)NotificationState.Unread},{(int)user.ViewSource})");
            }
        }

        var sql =
            "INSERT INTO public.\"NotificationUsers\"(\"UserId\", \"NotificationId\", \"State\", \"ViewSource\")  VALUES " + string.Join(',', values) + " RETURNING \"Id\";";

        using var con = GetConnection();
        return con.Query<long>(sql, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// Returns the new NotificationUsers id the first time a reaction id is seen and null on every
    /// later call with the same id.
    /// </summary>
    public long? SaveReaction(NotificationInfo notification, UserNotificationTarget targetUser, string reactionId, long eventId)
    {
        ArgumentNullException.ThrowIfNull(notification);
        ArgumentNullException.ThrowIfNull(targetUser);
        // A blank key is rejected because every blank key would share the hash "KLNA-104:", so the
        // first one would suppress all the others.
        if (string.IsNullOrWhiteSpace(reactionId))
        {
            throw new ArgumentException("Ключ RSVP-уведомления не задан", nameof(reactionId));
        }

        using var con = GetConnection();
        // The chain works as follows. The marker insert returns no row when its Hash already
        // exists, because of ON CONFLICT DO NOTHING. saved selects FROM marker, so it then inserts
        // nothing, and the final insert selects FROM saved and also inserts nothing, which leaves
        // ExecuteScalar returning null. For example, reactionId "abc" gives hash "KLNA-104:abc",
        // and a second call with "abc" writes nothing. ON CONFLICT ("Hash") needs a unique
        // constraint or index on that column.
        return con.ExecuteScalar<long?>(@"
-- Уже обработанный ключ не создаёт повторных записей при доставке RabbitMQ.
WITH marker AS (
    INSERT INTO public.""EventNotifications"" (""Hash"", ""Key"", ""EntityId"", ""EntityType"", ""Date"", ""Status"")
    VALUES (:hash, 'KLNA-104', :eventId, :markerType, :date, :markerStatus)
    ON CONFLICT (""Hash"") DO NOTHING
    RETURNING ""Id""
), saved AS (
    INSERT INTO public.""Notifications"" (""Date"", ""SourceUserId"", ""SourceUserName"", ""Source"", ""Type"", ""Json"")
    SELECT :date, :sourceUserId, :sourceUserName, :source, :type, :json FROM marker
    RETURNING ""Id""
)
INSERT INTO public.""NotificationUsers"" (""UserId"", ""NotificationId"", ""State"", ""ViewSource"")
SELECT :userId, saved.""Id"", :state, :viewSource FROM saved
RETURNING ""Id"";",
            new
            {
                hash = $"KLNA-104:{reactionId}",
                eventId,
                markerType = (int)EventMessageEntityType.Event,
                markerStatus = (int)EventNotificationStatus.Sent,
                notification.Date,
                notification.SourceUserId,
                notification.SourceUserName,
                source = (int)notification.Source,
                type = (int)notification.Type,
                notification.Json,
                userId = targetUser.UserId,
                state = (int)NotificationState.Unread,
                viewSource = (int)targetUser.ViewSource
            });
    }

    /// <summary>
    /// Returns one page of a user's links, newest link first by un.Id. Date &lt; NowDate, taken in
    /// UTC when the query is built, hides notifications dated in the future until their time
    /// passes. MinIdExclusive lets a poller fetch only links newer than the last id it has seen.
    /// </summary>
    public IEnumerable<UserNotificationInfo> GetNotifications(GetNotificationsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Site is always allowed. With request.Source set, the filter becomes ViewSource IN (Site,
        // Source). Without it, no ViewSource filter is added and links from any source match.
        List<NotificationSource> source =
        [
            NotificationSource.Site
        ];

        List<string> where =
        [
            @"un.""UserId"" = :userId",
            @"n.""Date"" < :NowDate"
        ];
        // Each optional filter is added only when its list is non-empty, and the bound int array
        // is expanded with unnest.
        if (request.IncludeTypes.FastAny())
        {
            where.Add(@"n.""Type"" IN (SELECT unnest(:IncludeTypes))");
        }

        if (request.ExcludeTypes.FastAny())
        {
            where.Add(@"n.""Type"" NOT IN (SELECT unnest(:ExcludeTypes))");
        }

        if (request.States.FastAny())
        {
            where.Add(@"un.""State"" IN (SELECT unnest(:States))");
        }

        if (request.MinIdExclusive.HasValue)
        {
            where.Add("un.\"Id\" > :MinIdExclusive");
        }

        if (request.Source != null)
        {
            where.Add(@"un.""ViewSource"" IN (SELECT unnest(:Sources))");
            source.Add(request.Source.Value);
        }

        string sql = @"SELECT un.""Id"", un.""UserId"", un.""State"", n.""Date"", n.""SourceUserId"", n.""SourceUserName"", n.""Type"", n.""Json""
   FROM public.""Notifications"" n JOIN public.""NotificationUsers"" un ON n.""Id"" = un.""NotificationId"" " +
                     SqlHelper.GetWhere(where, " AND ") + @" ORDER BY un.""Id"" DESC OFFSET :offset LIMIT :count";

        using var con = GetConnection();

        // Select runs on IncludeTypes, ExcludeTypes and States even when no filter uses them, so
        // those lists must not be null. Enumerable.Select throws on a null source.
        return con.Query<UserNotificationInfo>(sql, new
        {
            userId = request.UserId,
            offset = request.Offset,
            count = request.Count,
            IncludeTypes = request.IncludeTypes.Select(x => (int)x).ToArray(),
            ExcludeTypes = request.ExcludeTypes.Select(x => (int)x).ToArray(),
            States = request.States.Select(x => (int)x).ToArray(),
            Sources = source.Select(x => (int)x).ToArray(),
            NowDate = DateTime.UtcNow,
            request.MinIdExclusive
        });
    }

    /// <summary>
    /// Pages rows by CustomerId, highest Id first. count and offset are ints written into the SQL
    /// text, so they cannot carry SQL.
    /// </summary>
    public List<NotificationInfo> Get(User user, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(user);

        string pageSql = $" order BY \"Id\" desc LIMIT {count} OFFSET {offset} ";

        string sql = "SELECT " +
                     " \"Id\" ,\"Title\" ,\"Text\"  ,\"Message\" ,\"Type\" ,\"StartDate\" ,\"EndDate\"  ,\"CustomerId\" ,\"State\" ,\"Timestamp\"  " +
                     "FROM public.\"Notifications\"  WHERE \"CustomerId\"=:CustomerId" + pageSql + " ";

        using var con = GetConnection();

        return con.Query<NotificationInfo>(sql, new { CustomerId = user.CustomerId }, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// Lists the user's links to notifications whose Timestamp is later than readDate, falling back
    /// to one month before the current UTC time when readDate is null. State and UserId come from
    /// the link row, while the rest comes from the notification.
    /// </summary>
    public List<NotificationInfo> GetUnread(User user, DateTime? readDate)
    {
        ArgumentNullException.ThrowIfNull(user);

        using var con = GetConnection();
        const string sql =
            "SELECT " +
            " n.\"Id\" ,n.\"Title\" ,n.\"Text\" ,n.\"Message\" ,n.\"Type\" ,n.\"StartDate\" ,n.\"EndDate\"  ,n.\"CustomerId\" ,nu.\"State\" ,nu.\"UserId\" ,n.\"Timestamp\"   " +
            "FROM public.\"NotificationUsers\" AS nu   INNER JOIN public.\"Notifications\" AS  n  ON nu.\"NotificationId\"=n.\"Id\" AND n.\"Timestamp\">:ReadDate " +
            " WHERE nu.\"UserId\"=:userId ORDER BY  n.\"Id\" DESC";

        return con.Query<NotificationInfo>(sql, new { userId = user.Id, ReadDate = readDate ?? DateTime.UtcNow.AddMonths(-1) }, commandType: CommandType.Text).ToList();
    }

    /// <summary>
    /// Reads the single stored read date for the user. ExecuteScalar returns null when the user has
    /// no row.
    /// </summary>
    public DateTime? GetReadDate(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        using var con = GetConnection();
        const string sql = "SELECT \"ReadDate\"  FROM public.\"NotificationReads\"  WHERE \"UserId\"=:userId";
        return con.ExecuteScalar<DateTime?>(sql, new { userId = user.Id }, commandType: CommandType.Text);
    }

    /// <summary>
    /// id is a NotificationUsers link id, as returned by Link or GetNotifications, not a
    /// notification id. With id null, the update sets the state on every link the user has, for
    /// example marking the whole feed read at once.
    /// </summary>
    public void MarkAsRead(long userId, long? id, NotificationState state)
    {
        string sql = "UPDATE public.\"NotificationUsers\" SET \"State\" = :State  WHERE \"UserId\" = :userId ";

        if (id != null)
        {
            sql += " AND \"Id\" = :id";
        }

        using var con = GetConnection();

        con.Execute(sql, new { State = state, userId = userId, id = id }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Works as an upsert in two statements. The insert runs only when the user has no row yet, and
    /// the update then always runs. For a new user it sets the value the insert just wrote.
    /// </summary>
    public void UpdateReadDate(long userId, DateTime date)
    {
        using var con = GetConnection();
        con.Execute(
            @"INSERT INTO public.""NotificationReads"" (""UserId""  ,""ReadDate"") 
SELECT :userId ,:date 
 WHERE NOT EXISTS(SELECT ""Id"" FROM public.""NotificationReads""  WHERE  ""UserId""=:userId);

UPDATE public.""NotificationReads"" SET ""ReadDate""=:date WHERE ""UserId""=:userId;
"
            , new { userId = userId, date = date });
    }

    /// <summary>
    /// Does the same lookup as GetReadDate(User), keyed directly by the user id.
    /// </summary>
    public DateTime? GetReadDate(long userId)
    {
        const string sql = "SELECT \"ReadDate\" FROM public.\"NotificationReads\" WHERE \"UserId\" = :userId;";

        using var con = GetConnection();
        return con.ExecuteScalar<DateTime?>(sql, new { userId });
    }

    /// <summary>
    /// Counts the user's links in the given state. Sources follow the same rule as
    /// GetNotifications: Site alone when no source is given means no ViewSource filter, and with a
    /// source given the filter is Site plus that source.
    /// </summary>
    public long GetCountByStatus(NotificationState state, NotificationSource? source, long userId)
    {
        List<string> where =
        [
            @"""State"" = :state AND ""UserId"" = :userId"
        ];
        List<NotificationSource> sources =
        [
            NotificationSource.Site
        ];

        if (source != null)
        {
            where.Add(@"""ViewSource"" IN (SELECT unnest(:Sources))");
            sources.Add(source.Value);
        }

        string sql = @"SELECT count(""Id"") FROM public.""NotificationUsers"" " + SqlHelper.GetWhere(where, " AND ");

        using var con = GetConnection();
        return con.ExecuteScalar<long>(
            sql,
            new { state = (int)state, Sources = sources.Select(x => (int)x).ToArray(), userId });
    }

    public void Delete(List<long> ids)
    {
        // The ids are notification ids (the bell alerts of event reminders); their user links go with them.
        if (!ids.FastAny()) return;
        using var con = GetConnection();
        // Links are deleted first, so no NotificationUsers row is left pointing at a notification
        // that has already been removed.
        con.Execute(@"DELETE FROM public.""NotificationUsers"" WHERE ""NotificationId"" = ANY(:ids); DELETE FROM public.""Notifications"" WHERE ""Id"" = ANY(:ids);",
            new { ids = ids.ToArray() });
    }

    public void DeleteOldNotifications(DateTime from)
    {
        using var con = GetConnection();

        const string q = @"BEGIN TRANSACTION; DECLARE :idsToDelete TABLE (""Id"" BIGINT);  INSERT INTO :idsToDelete 
  SELECT ""Id"" FROM public.""Notifications"" WHERE ""Timestamp"" <= :from;

  DELETE FROM public.""NotificationUsers"" FROM public.""NotificationUsers"" AS ""NU""
   INNER JOIN :idsToDelete AS ""IDE"" ON ""NU"".""NotificationId"" = ""IDE"".""Id"";

  DELETE FROM public.""Notifications"" FROM public.""Notifications"" AS ""N""
   INNER JOIN :idsToDelete AS ""IDE"" ON ""N"".""Id"" = ""IDE"".""Id""; 
   COMMIT TRANSACTION;";

        con.Execute(q, new { from = from }, commandType: CommandType.Text);
    }

    /// <summary>
    /// Runs the same two-step upsert as UpdateReadDate(long, DateTime), taking the id from the user
    /// and using the current UTC time when date is null.
    /// </summary>
    public void UpdateReadDate(User user, DateTime? date)
    {
        ArgumentNullException.ThrowIfNull(user);

        using var con = GetConnection();

        var param = new
        {
            UserId = user.Id,
            ReadDate = date ?? DateTime.UtcNow
        };

        const string query = @"INSERT INTO public.""NotificationReads"" (""UserId""	  ,""ReadDate"") 
SELECT :UserId ,:ReadDate 
 WHERE NOT EXISTS(SELECT ""Id"" FROM public.""NotificationReads""  WHERE  ""UserId""=:UserId);

UPDATE public.""NotificationReads"" SET ""ReadDate""=:ReadDate WHERE ""UserId""=:UserId;
";

        con.Execute(query, param, commandType: CommandType.Text);
    }
}
