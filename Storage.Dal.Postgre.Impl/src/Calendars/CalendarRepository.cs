/*
 * Reads and writes calendar rows in PostgreSQL through Dapper, along with per-user calendar
 * settings and a time zone lookup table. Each method opens its own connection from the base class,
 * sometimes for a given session context, and runs one or more SQL statements as a single command.
 * When calendars are listed for a user, those owned by someone else are overlaid with that user's
 * CalendarSettings row. Save hands off to SaveSettings when the stored owner differs from the
 * incoming one. Id lists are joined as text into IN clauses, while other values go through Dapper
 * named parameters with a colon prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;

using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using EntityTypes = Storage.Server.Contracts.EntityTypes;

namespace Storage.Dal.Postgre.Impl.Calendars
{
    public sealed class CalendarRepository : RepositoryBase, ICalendarRepository
    {
        /// <summary>
        /// Shared column list and FROM clause with the alias entity. Callers append a WHERE
        /// condition and an optional LIMIT, so any column named in those conditions must carry the
        /// entity. prefix.
        /// </summary>
        const string Select =
            "SELECT \"Id\",\"ImageId\",\"Name\",\"ShortName\",\"CustomerId\",\"OwnerId\",\"Type\",\"Color\",\"BackColor\",\"Status\",\"Uid\",\"ViewPeriod\",\"TimeZoneId\",\"Timestamp\", \"Json\" FROM public.\"Calendars\" entity  ";

        public CalendarRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
            ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Reassigns CustomerId on every calendar the user owns, not on a single calendar; if the
        /// user owns none, nothing changes and no error is raised.
        /// </summary>
        public void ChangeCustomer(int customerId, long userId)
        {
            using var connection = GetConnection();
            connection.Execute(@"UPDATE public.""Calendars"" SET ""CustomerId"" = :customerId WHERE ""OwnerId"" = :userId;", new {customerId, userId});
        }
        
        /// <summary>
        /// Sets Timestamp to the current UTC time, using the connection obtained for the caller's
        /// session context.
        /// </summary>
        public void Updated(long id, ISessionContext context)
        {
            using var connection = GetConnection(context);
            
            connection.Execute(@"UPDATE public.""Calendars"" SET ""Timestamp"" = :date WHERE ""Id"" = :id;", new {date = DateTime.UtcNow, id});
        }

        public void UpdateUid(long id, string uid)
        {
            using var connection = GetConnection();
            connection.Execute(@"UPDATE public.""Calendars"" SET ""Uid"" = :uid WHERE ""Id"" = :id;", new {uid, id});
        }

        public void Delete(long id)
        {
            // If no calendar with this id exists at all, the NOT EXISTS test is true, so
            // EventDetails rows pointing at that id are still deleted.
            using var connection = GetConnection();
            // Type 0 calendars are kept by the first statement, and the second then keeps
            // their EventDetails as well.
            connection.Execute(@"DELETE FROM public.""Calendars"" WHERE ""Id"" = :id AND ""Type"" <> 0;DELETE FROM public.""EventDetails"" WHERE ""CalendarId"" = :id AND NOT EXISTS(SELECT 1 FROM public.""Calendars"" c WHERE c.""Id"" = :id AND c.""Type"" = 0)", new {id});
        }

        public Calendar Get(long id, ISessionContext context = null)
        {
            using IDbConnection connection = GetConnection(context);
            // QueryFirstOrDefault returns null when no calendar has this id.
            return connection.QueryFirstOrDefault<Calendar>(@$"{Select}   where entity.""Id""=:id LIMIT 1",
                new {id});
        }

        public Calendar Get(string uid, ISessionContext context = null)
        {
            using IDbConnection connection = GetConnection(context);
            // There is no ORDER BY, so if several rows share the Uid, which one is returned is
            // left to the database.
            return connection.QueryFirstOrDefault<Calendar>(@$"{Select}   where entity.""Uid"" = :uid LIMIT 1",
                new {uid});
        }

        public List<Calendar> Get(List<long> ids, ISessionContext context = null)
        {
            // Returns an empty list without querying when FastAny reports no ids, because an empty
            // IN() would not be valid SQL.
            if (!ids.FastAny()) return new List<Calendar>();
            // Ids are longs joined as text, so [3, 7] becomes entity."Id" IN(3,7) before GetWhere
            // turns it into the WHERE clause.
            string condition = SqlHelper.GetWhere(new() { @"entity.""Id"" IN("+string.Join(",",ids)+")" }," AND ");

            string query = @$"{Select}   {condition}";

            using IDbConnection connection = GetConnection(context);

            // Ids with no matching row are simply absent from the result, and row order is
            // whatever the database returns.
            return connection.Query<Calendar>(query).ToList();
        }

        public List<Calendar> GetByUserIds(List<long> userIds)
        {
            // The early return applies only to a non-null list with no items.
            if (userIds != null && !userIds.FastAny()) return new List<Calendar>();

            string condition = SqlHelper.GetWhere(new() { @"entity.""OwnerId"" IN (" +
                                                          string.Join(",",userIds) + ")" }," AND ");

            string query = @$"{Select}   {condition}";

            using IDbConnection connection = GetConnection();

            return connection.Query<Calendar>(query).ToList();
        }

        /// <summary>
        /// If the list is empty the method returns before the null check, so an empty list with a
        /// null user does nothing instead of throwing.
        /// </summary>
        public void Activate(List<long> ids, User user)
        {
            if (!ids.FastAny()) return;
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            var value = string.Join(",",ids);
             // The statements run in order. The first sets Status 0 on every calendar the user
             // owns, and the second enables only the listed ids the user owns. Example: the user
             // owns 1, 2 and 3 and ids is [2]; afterwards 1 and 3 have Status 0 and 2 is Enabled.
             string query =$"UPDATE public.\"Calendars\"  SET \"Status\"=0 WHERE \"OwnerId\"=:userId;UPDATE public.\"Calendars\"  SET \"Status\"=:status WHERE \"Id\" IN({value}) AND \"OwnerId\"=:userId;";

            using IDbConnection connection = GetConnection();

            connection.Execute(query, new { userId = user.Id, status=(int)CalendarStatus.Enabled });
        }
        
        public void UpdateStatus(List<long> ids, User user, CalendarStatus status)
        {
            // Unlike Activate, a null user throws here even when ids is empty.
            if (user == null) throw new ArgumentNullException(nameof(user));
            if (!ids.FastAny()) return;
            var value = string.Join(",", ids);
            // Calendar rows change only where the user is the owner, while CalendarSettings rows
            // change for this user's settings on those ids. One call therefore covers both owned
            // calendars and calendars shared with the user.
            string query =
                $"UPDATE public.\"Calendars\"  SET \"Status\"=:status WHERE \"Id\" IN({value}) AND \"OwnerId\"=:userId;";
            query +=
                $"UPDATE public.\"CalendarSettings\"  SET \"Status\"=:status WHERE \"CalendarId\" IN({value}) AND \"UserId\"=:userId;";

            using IDbConnection connection = GetConnection();

            connection.Execute(query, new { userId = user.Id, status = (int)status });
        }

        public List<Calendar> Get(User user)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            var where = new List<string>();
            where.Add($@"entity.""OwnerId""={user.Id}");

            string sqlCheckRight=SqlHelper.GetConditionAccessRightsExists(user,EntityTypes.Calendars);
            if (!string.IsNullOrEmpty(sqlCheckRight))
            {
                where.Add(sqlCheckRight);
            }
            
            // The conditions are joined with OR, so a row matches if the user owns it or if the
            // access-right condition admits it. When that helper returns an empty string, only
            // owned calendars are returned.
            string condition = SqlHelper.GetWhere(where, " OR ");

            string query = @$"{Select}   {condition}";

            using IDbConnection connection = GetConnection();

            var calendars= connection.Query<Calendar>(query).ToList();

            foreach (var calendar in calendars)
            {
                if (calendar.OwnerId != user.Id)
                {
                    // Each calendar the user does not own costs one extra query, and GetSettings
                    // opens a separate connection for it.
                    var settings = GetSettings(calendar.Id, user);
                    if (settings != null)
                    {
                        // The overlay replaces name, colors, status, view period, time zone and
                        // Json. ShortName, ImageId and CustomerId keep the calendar row's values.
                        calendar.Name = settings.Name;
                        calendar.BackColor = settings.BackColor;
                        calendar.Color = settings.Color;
                        calendar.Status = settings.Status;
                        calendar.ViewPeriod = settings.ViewPeriod;
                        calendar.TimezoneId = settings.TimezoneId;
                        calendar.Json = settings.Json;
                    }
                    
                }
            }
            return calendars;
        }

        public CalendarTimeZone GetTimeZoneByName(string name)
        {
              // Unlike GetTimeZones, there is no Version filter here, so a name present in several
              // versions matches whichever row comes first.
              const string sql =
                  @"SELECT ""Id"", ""Name"", ""UtcOffset"", ""Abbr"", ""OffsetMinutes"", ""HasSummerOffset"", ""ZoneDescription"", ""Version"" FROM public.""TimeZones"" WHERE ""Name"" = :name;";

              using IDbConnection connection = GetConnection();

              return connection.QueryFirstOrDefault<CalendarTimeZone>(sql, new { name });
        }

        public CalendarSettings GetSettings(long id, User user)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            // Both ids are written into the SQL as numbers. The query returns null when this user
            // has no settings row for the calendar.
            string condition = SqlHelper.GetWhere(new() { $@"entity.""UserId""={user.Id}", $@"entity.""CalendarId""={id}" }, " AND ");

            string query = $@"SELECT ""Id"",""CalendarId"",""UserId"",""Name"",""Color"",""BackColor"",""ImageId"",""IsEnabled"",""Timestamp"",""Status"",""ViewPeriod"",""TimeZoneId"", ""Json"" FROM public.""CalendarSettings"" as entity {condition} LIMIT 1";

            using IDbConnection connection = GetConnection();

            return connection.QueryFirstOrDefault<CalendarSettings>(query);
        }

        public Calendar SaveSettings(Calendar calendar, long userId, string jsonContainer)
        {
            ArgumentNullException.ThrowIfNull(calendar, nameof(calendar));
            // Together these two statements act as an upsert. The INSERT adds a row only when none
            // exists for this CalendarId and UserId, and the UPDATE then always writes the same
            // values. Both a new and an existing pair end up with one current row, without relying
            // on a unique constraint.
            string query = "INSERT INTO public.\"CalendarSettings\" (\"CalendarId\",\"UserId\",\"Name\",\"Color\",\"ImageId\",\"BackColor\",\"Status\", \"TimeZoneId\", \"Json\") SELECT :CalendarId,:UserId,:Name,:Color,:ImageId,:BackColor,:Status, :TimeZoneId,:Json WHERE NOT EXISTS(SELECT c.\"CalendarId\" FROM public.\"CalendarSettings\" as c WHERE c.\"CalendarId\"=:CalendarId AND c.\"UserId\"=:UserId ) ;";
            query += "UPDATE public.\"CalendarSettings\" SET \"Name\" = :Name, \"BackColor\"=:BackColor,\"Status\"=:Status,\"Color\"=:Color,\"ImageId\" = :ImageId,\"TimeZoneId\"=:TimeZoneId, \"Json\" = :Json WHERE \"CalendarId\"=:CalendarId AND \"UserId\"=:UserId;";
            var sqlParams = new
            {
                CalendarId = calendar.Id,
                calendar.ImageId,
                calendar.Name,
                calendar.CustomerId,
                calendar.ShortName,
                calendar.OwnerId,
                calendar.Color,
                Type=(int)calendar.Type,
                Status=(int)calendar.Status,
                calendar.BackColor,
                calendar.Uid,
                UserId = userId,
                ViewPeriod=(int)calendar.ViewPeriod,
                calendar.TimezoneId,
                Json = jsonContainer
            };
            using var connection = GetConnection();
            connection.Execute(query, sqlParams, commandType: CommandType.Text);
            // Returns the same calendar instance; its Id and fields are not changed by the
            // settings write.
            return calendar;
        }

        public Calendar Save(Calendar calendar, ISessionContext context)
        { 
            ArgumentNullException.ThrowIfNull(calendar, nameof(calendar));

            string json= calendar.Json;
             if (calendar.Id != 0)
             {
                 // This lookup ignores context and opens a separate connection.
                 var oldCalendar = Get(calendar.Id);
                 if (string.IsNullOrEmpty(calendar.Uid))
                 {
                     calendar.Uid = oldCalendar.Uid;
                 }
                 
                 // If the incoming OwnerId differs from the stored one, the data is saved as that
                 // owner's settings and the Calendars row is left untouched. The method returns
                 // before any Uid is generated.
                 if (oldCalendar.OwnerId != calendar.OwnerId)
                 {
                     return SaveSettings(calendar, calendar.OwnerId, json);
                 }
            }

             // Calendars still without a Uid, new or existing, get a new GUID string.
             if (string.IsNullOrEmpty(calendar.Uid))
             {
                 calendar.Uid = Guid.NewGuid().ToString();
             }
             string condWhere =string.Empty;
             // Only Default calendars get the NOT EXISTS guard; other types are always inserted.
             if (calendar.Type == CalendarType.Default)
             {
                 //the condition requires that the user can only have 1 default calendar
                 condWhere = "WHERE NOT EXISTS(SELECT c.\"Id\" FROM public.\"Calendars\" as c WHERE c.\"OwnerId\"=:OwnerId AND c.\"Type\"=:Type ) ";
                 
             }
             // When the guard blocks the insert, RETURNING yields no row. ExecuteScalar<int> then
             // gives 0, so calendar.Id stays 0 for a second Default calendar.
             string query = "INSERT INTO public.\"Calendars\"(\"Uid\",\"Name\",\"ShortName\",\"CustomerId\",\"ImageId\",\"OwnerId\",\"Type\",\"Color\",\"BackColor\",\"Status\", \"TimeZoneId\", \"Json\") SELECT :Uid,:Name,:ShortName,:CustomerId,:ImageId,:OwnerId, :Type, :Color,:BackColor,:Status, :TimeZoneId, :Json " + condWhere + " RETURNING \"Id\";";
            

            var sqlParams = new
            {
                calendar.Id,
                calendar.ImageId,
                calendar.Name,
                calendar.CustomerId,
                calendar.ShortName,
                calendar.OwnerId,
                calendar.Color,
                Type=(int)calendar.Type,
                Status=(int)calendar.Status,
                calendar.BackColor,
                calendar.Uid,
                ViewPeriod=(int)calendar.ViewPeriod,
                calendar.TimezoneId,
                Json = json
            };
            using var connection = GetConnection(context);
            
            if (calendar.Id == 0)
            {
                calendar.Id =connection.ExecuteScalar<int>(query, sqlParams, commandType: CommandType.Text); 
            }
            else
            {
                // The update does not touch Uid, OwnerId, Type or ViewPeriod; those keep their
                // stored values.
                query =
                    "UPDATE public.\"Calendars\"SET \"Name\" = :Name,\"ShortName\" = :ShortName,\"CustomerId\" = :CustomerId,\"Color\"=:Color,\"ImageId\" =:ImageId,\"BackColor\"=:BackColor,\"Status\"=:Status,  \"TimeZoneId\"=:TimeZoneId, \"Json\"=:Json  WHERE \"Id\"=:Id";
                connection.Execute(query, sqlParams, commandType: CommandType.Text);
            }

            return calendar;
        }

        public List<CalendarTimeZone> GetTimeZones()
        {
            // Only Version 1 rows are returned, ordered by offset. Name is also selected as
            // TzIdName, and OffsetMinutes is aliased to UtcOffsetMinutes.
            const string sql =
                @"SELECT ""Id"", ""Name"", ""Name"" AS ""TzIdName"", ""UtcOffset"", ""Abbr"", ""OffsetMinutes"" AS ""UtcOffsetMinutes"", ""HasSummerOffset"", ""ZoneDescription"", ""Version""
FROM public.""TimeZones""
WHERE ""Version"" = 1
ORDER BY ""OffsetMinutes"" ;";

            using IDbConnection connection = GetConnection();

            return connection.Query<CalendarTimeZone>(sql).ToList();
        }

        public CalendarTimeZone GetTimeZonesById(long id)
        {
            // OffsetMinutes is aliased to UtcOffsetMinutes as in GetTimeZones, whereas
            // GetTimeZoneByName selects it under its own name. No Version filter applies.
            const string sql =
                @"SELECT ""Id"", ""Name"", ""UtcOffset"", ""Abbr"", ""OffsetMinutes"" as ""UtcOffsetMinutes"", ""HasSummerOffset"", ""ZoneDescription"", ""Version"" FROM public.""TimeZones"" WHERE ""Id"" = :id;";

            using IDbConnection connection = GetConnection();

            return connection.QueryFirstOrDefault<CalendarTimeZone>(sql, new { id });
        }

        public void UpdateAllViewPeriods(long userId, int viewType)
        {
            
            // The view period is applied to every calendar the user owns and to every settings row
            // the user has.
            string query =
                "UPDATE public.\"Calendars\" SET \"ViewPeriod\" = :viewPeriod WHERE \"OwnerId\"=:userId;" +
                "UPDATE public.\"CalendarSettings\" SET \"ViewPeriod\" = :viewPeriod WHERE \"UserId\"=:userId;" ;
            
            var value=new { viewPeriod = viewType, userId };
            using var connection = GetConnection();

            connection.Execute(query, value);
        }

        public Calendar GetMain(User user, ISessionContext context)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));
            // Save inserts a Default calendar only when the owner has none, so this normally finds
            // at most one. It returns null when the user has no Default calendar.
            string condition = SqlHelper.GetWhere(new() { @"entity.""OwnerId""=:userId", @"entity.""Type""=:type" }, " AND ");

            string query = $@"{Select}   {condition} LIMIT 1";
            using IDbConnection connection = GetConnection(context);
            return connection.QueryFirstOrDefault<Calendar>(query, new { userId = user.Id, type =(int)CalendarType.Default});
        }
    }
}
