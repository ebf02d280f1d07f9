/*
 * Reads and writes event detail rows of [dbo].[EventDetails] and the tables around them
 * (participants, customizations, deleted events and materials) with Dapper over T-SQL. Full reads
 * use SelectEventDetails, which joins the calendar, category and recurrence rows; each row is read
 * into EventInternal and turned into EventDetail by MapEventDetail. GetEvents builds its WHERE
 * from an EventDataRequest: FillEventDetailsCondition appends text parts to one condition list and
 * their values to one DynamicParameters, then calls FillAdvancedSearchCondition for the advanced
 * search parts, and all parts are AND-ed. Every method opens and disposes its own connection from
 * GetConnection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Impl.Events
{
    /// <summary>
    /// The members of <see cref="IEventRepository"/> that EventRepository.cs lacks, in T-SQL, from the
    /// PostgreSQL EventRepository (005). They read the event detail rows ([dbo].[EventDetails]) with
    /// their own start date, status and response fields.
    /// </summary>
    public sealed partial class EventRepository
    {
        /// <summary>
        /// Full event detail columns with calendar time zone, category and recurrence; the aliases
        /// match the property names of EventInternal.
        /// </summary>
        private const string SelectEventDetails = "SELECT ed.[LastModificationDate],ed.[Timestamp],ed.[Id],ed.[OwnerId],ed.[ParentId],ed.[CalendarId],ed.[CategoryId],ed.[RecurringId]," +
                                                  "ed.[Type],ed.[Name],ed.[ExternalId],ed.[Description],ed.[DurationInSeconds],ed.[Place],ed.[Address],ed.[GeoId]," +
                                                  "ed.[IsPrivate],ed.[HasMaterials],ed.[HasParticipant],ed.[Status],ed.[CancelledAt],ed.[Uid],ed.[IsAllDay],ed.[TimeZoneId]," +
                                                  "ed.[EndTimeZoneId],ed.[Sequence],ed.[OrganizerId],ed.[SourceType],ed.[IsFree],ed.[RecurrenceDt],ed.[StartDate],ed.[OriginalId]," +
                                                  "ed.[AccessType],ed.[CreatorId],ed.[NotificationsPresence],ed.[ResponseTimestamp],ed.[ResponseSendStatus],ed.[ResponseSendStatusTimestamp]," +
                                                  "c.[TimeZoneId] as [CalendarTimeZoneId],ec.[Name] as CategoryName,ec.[Order] as CategoryOrder,ec.[IconId] as CategoryIconId," +
                                                  "er.[EndDate],er.[Interval] as RecurringInterval,er.[Hours],er.[Minutes],er.[Seconds]," +
                                                  "er.[DayNumber] as RecurringDayNumber,er.[MonthNumber] as RecurringMonthNumber,er.[WeekNumber] as RecurringWeekNumber," +
                                                  "er.[DayOfWeek] as RecurringDayOfWeek,er.[Count] FROM [dbo].[EventDetails] ed " +
                                                  "LEFT JOIN [dbo].[Calendars] c ON c.[Id]=ed.[CalendarId] " +
                                                  "LEFT JOIN [dbo].[EventCategories] ec ON ec.[Id]=ed.[CategoryId] " +
                                                  "LEFT JOIN [dbo].[EventRecurring] er ON er.[Id]=ed.[RecurringId] ";

        /// <summary>
        /// The row lock is a shared one held to the end of the statement's own transaction, since
        /// this connection is not the one of the caller's transaction.
        /// </summary>
        public DateTime? GetLastModificationDateForShare(long eventId, ITransactionalSessionContext transaction)
        {
            // Throws for a null transaction, even though the query runs on a connection of its
            // own.
            ArgumentNullException.ThrowIfNull(transaction);

            using var conn = GetConnection();
            // If no row has the id, the result is null; QuerySingleOrDefault throws if more than
            // one row has it.
            return conn.QuerySingleOrDefault<DateTime?>("SELECT [LastModificationDate] FROM [dbo].[EventDetails] WITH (HOLDLOCK, ROWLOCK) WHERE [Id] = @eventId", new { eventId });
        }

        public EventDetail GetByExternalId(string externalId, long ownerId, ISessionContext sessionContext = null)
        {
            // Null or empty ids return null before any connection is opened.
            if (string.IsNullOrEmpty(externalId))
            {
                return null;
            }

            using var conn = GetConnection();
            // If several rows share the external id and owner, the first row the server returns is
            // taken; if none match, the result is null.
            var ev = conn.QueryFirstOrDefault<EventInternal>(SelectEventDetails + "where ed.[ExternalId]=@externalId and ed.[OwnerId]=@ownerId",
                new { externalId, ownerId }, commandType: CommandType.Text);

            return ev == null ? null : MapEventDetail(ev);
        }

        public IReadOnlyCollection<EventDetail> GetBySourceAndWindow(long ownerId, long calendarId, EventSourceType source, DateTime startUtc, DateTime endUtc, ISessionContext sessionContext = null)
        {
            // Overlap test, inclusive at both ends: start <= endUtc and start + duration >=
            // startUtc. Example: for a window of 10:00 to 11:00, an event at 09:00 lasting 3600
            // seconds ends at 10:00 and is kept. One starting at 11:00 is kept by start <= endUtc.
            // One at 08:00 lasting 1800 seconds is dropped.
            using var conn = GetConnection();
            // An event without a duration counts as one second long.
            return conn.Query<EventInternal>(SelectEventDetails +
                                             "where ed.[OwnerId]=@ownerId and ed.[CalendarId]=@calendarId and ed.[SourceType]=@sourceType " +
                                             "and ed.[StartDate] <= @endUtc " +
                                             "and DATEADD(second, COALESCE(NULLIF(ed.[DurationInSeconds], 0), 1), ed.[StartDate]) >= @startUtc",
                new { ownerId, calendarId, sourceType = (int)source, startUtc, endUtc }, commandType: CommandType.Text).Select(MapEventDetail).ToList();
        }

        public List<EventDetail> GetEvents(EventDataRequest request, ISessionContext sessionContext)
        {
            // A null request throws.
            ArgumentNullException.ThrowIfNull(request);

            var condition = new List<string>();
            var p = new DynamicParameters();
            // Fills condition with text parts and p with their values; the parts are then joined
            // with AND by SqlHelper.GetWhere below.
            FillEventDetailsCondition(request, condition, p);

            using var conn = GetConnection();
            var list = conn.Query<EventInternal>(SelectEventDetails + SqlHelper.GetWhere(condition, " AND "), p, commandType: CommandType.Text)
                .Select(MapEventDetail).ToList();

            // An all-day event starts at midnight: a later start is cut to the day and written back.
            foreach (var item in list.Where(x => x.IsAllDay == true && x.StartDate.Date < x.StartDate))
            {
                item.StartDate = item.StartDate.Date;
                // Each corrected row is saved by its own UPDATE on the read connection, so the
                // returned list and the table agree. Rows already at midnight, or not all-day, are
                // untouched. Example: an all-day start at 05:30 becomes 00:00 of the same day.
                conn.Execute("UPDATE [dbo].[EventDetails] SET [StartDate]=@StartDate WHERE [Id]=@Id", new { item.StartDate, item.Id });
            }

            return list;
        }

        /// <summary>
        /// Conditions over the detail's own start date: calendar and event ids OR-ed, then the date
        /// range, the text and the advanced search.
        /// </summary>
        private static void FillEventDetailsCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
        {
            var add = new List<string>();
            // The ids are written into the SQL text as literals joined by commas, not as
            // parameters. Example: calendars 3 and 4 give ed.[CalendarId] IN (3,4).
            if (request.CalendarIds.FastAny())
            {
                add.Add($"ed.[CalendarId] IN ({string.Join(",", request.CalendarIds)})");
                if (request.IsCheckParticipation && request.User is not null)
                {
                    // Whatever GetCondition adds to the same list is OR-ed with the calendar
                    // filter, not AND-ed.
                    GetCondition(request, add, p);
                }
            }

            if (request.EventIds.FastAny())
            {
                add.Add($"ed.[Id] IN ({string.Join(",", request.EventIds)})");
            }

            if (add.FastAny())
            {
                // Example: calendars 3 and 4 with event 9 give (ed.[CalendarId] IN (3,4) OR
                // ed.[Id] IN (9)), so an event matches by either one. With no ids, no group is
                // added.
                condition.Add("(" + string.Join(" OR ", add) + ")");
            }

            // Only one of these four branches applies, and OriginalId filters only when neither
            // date is given. With both dates, an event that does not repeat must start within
            // [StartDate, EndDate).
            if (request.StartDate.HasValue && request.EndDate.HasValue)
            {
                // Example: a series starting before the range whose recurrence ends on or after
                // StartDate, or has no end, is kept.
                p.Add("@StartDate", request.StartDate);
                p.Add("@EndDate", request.EndDate);
                // Copies and series that may still have occurrences in the range are kept for the
                // caller to filter.
                condition.Add($"((ed.[StartDate] < @EndDate) AND ((ed.[Type] = {(int)EventRecurringType.None} and ed.[StartDate] >= @StartDate) or (ed.[OriginalId] != 0) or (er.[EndDate] is null) or (er.[EndDate] >= @StartDate)))");
            }
            else if (request.StartDate.HasValue)
            {
                p.Add("@StartDate", request.StartDate);
                // With a start only, events starting at or after it are kept, whatever their type.
                condition.Add("(ed.[StartDate] >= @StartDate)");
            }
            else if (request.EndDate.HasValue)
            {
                p.Add("@EndDate", request.EndDate);
                // With an end only, events starting before it are kept; the end itself is
                // excluded.
                condition.Add("(ed.[StartDate] < @EndDate)");
            }
            else if (request.OriginalId != null)
            {
                p.Add("@OriginalId", request.OriginalId.Value);
                condition.Add("(ed.[OriginalId] = @OriginalId)");
            }

            if (!string.IsNullOrEmpty(request.Query))
            {
                // The search text is wrapped in % for a contains match, and any % or _ inside it
                // also acts as a LIKE wildcard.
                p.Add("@like", "%" + request.Query + "%");
                // Matches the name, the description, or the full name of a contact among the
                // event's participants. Role participants are not searched by this part.
                condition.Add("(ed.[Name] LIKE @like OR ed.[Description] LIKE @like OR " +
                              "(EXISTS (SELECT ep.[Id] FROM [dbo].[EventParticipants] AS ep " +
                              " INNER JOIN [dbo].[Contacts] AS cont ON cont.[Id]=ep.[EntityId] AND cont.[FullName] LIKE @like " +
                              $" WHERE ep.[EventId]=ed.[Id] AND ep.[EntityType]={(int)EntityTypes.Contact})))");
            }

            // Runs after whichever branch above was taken, and its parts are AND-ed with these.
            FillAdvancedSearchCondition(request, condition, p);
        }

        /// <summary>
        /// The advanced search parts, each AND-ed.
        /// </summary>
        private static void FillAdvancedSearchCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
        {
            // This is the id of the base event: a copy (OriginalId not 0) looks up its original's
            // organizer and participants. Example: Id 15 with OriginalId 0 gives 15, and Id 20
            // with OriginalId 12 gives 12.
            const string baseId = "COALESCE(NULLIF(ed.[OriginalId], 0), ed.[Id])";
            if (!string.IsNullOrWhiteSpace(request.TextQuery))
            {
                p.Add("@textLike", "%" + request.TextQuery + "%");
                // Unlike Query, TextQuery looks only at name and description, not at participants.
                condition.Add("(ed.[Name] LIKE @textLike OR ed.[Description] LIKE @textLike)");
            }

            if (!string.IsNullOrWhiteSpace(request.ParticipantQuery))
            {
                p.Add("@participantLike", "%" + request.ParticipantQuery + "%");
                // Three EXISTS tests are OR-ed: the base event's organizer contact by name or
                // email, a contact participant by name or email, or a role participant by role
                // name.
                condition.Add("((EXISTS (SELECT 1 FROM [dbo].[EventDetails] base_event " +
                              "LEFT JOIN [dbo].[Contacts] organizer ON organizer.[Id] = base_event.[OrganizerId] " +
                              $"WHERE base_event.[Id] = {baseId} AND " +
                              "(organizer.[FullName] LIKE @participantLike OR organizer.[Email] LIKE @participantLike))) " +
                              "OR (EXISTS (SELECT 1 FROM [dbo].[EventParticipants] ep " +
                              "INNER JOIN [dbo].[Contacts] cont ON cont.[Id] = ep.[EntityId] " +
                              $"WHERE ep.[EventId] = {baseId} AND ep.[EntityType] = {(int)EntityTypes.Contact} " +
                              "AND (cont.[FullName] LIKE @participantLike OR cont.[Email] LIKE @participantLike))) " +
                              "OR (EXISTS (SELECT 1 FROM [dbo].[EventParticipants] ep " +
                              "INNER JOIN [dbo].[Roles] participant_role ON participant_role.[Id] = ep.[EntityId] " +
                              $"WHERE ep.[EventId] = {baseId} AND ep.[EntityType] = {(int)EntityTypes.Role} " +
                              "AND participant_role.[Name] LIKE @participantLike)))");
            }

            if (!string.IsNullOrWhiteSpace(request.LocationQuery))
            {
                p.Add("@locationLike", "%" + request.LocationQuery + "%");
                // Description is searched as well, so a place written only there is still found.
                condition.Add("(ed.[Place] LIKE @locationLike OR ed.[Address] LIKE @locationLike OR ed.[Description] LIKE @locationLike)");
            }

            if (!string.IsNullOrWhiteSpace(request.ExcludeText))
            {
                p.Add("@excludeLike", "%" + request.ExcludeText + "%");
                // COALESCE keeps events with an empty column: NOT LIKE on null is not true.
                condition.Add("(COALESCE(ed.[Name], '') NOT LIKE @excludeLike AND COALESCE(ed.[Description], '') NOT LIKE @excludeLike AND COALESCE(ed.[Place], '') NOT LIKE @excludeLike AND COALESCE(ed.[Address], '') NOT LIKE @excludeLike)");
            }
        }

        /// <summary>
        /// The detail row with its own id, start date, status and response fields; the recurrence
        /// only when the event repeats.
        /// </summary>
        private static EventDetail MapEventDetail(EventInternal x)
        {
            EventCategory category = null;
            // No category id means no category, even if the join found columns. With an id but no
            // matching category row, the joined columns read as null.
            if (x.CategoryId != null)
            {
                category = new EventCategory { Id = x.CategoryId.Value, Name = x.CategoryName, Order = x.CategoryOrder, IconId = x.CategoryIconId };
            }

            // Copies every column of the detail row and the calendar time zone. The joined
            // recurrence columns go only into Recurring below.
            var res = new EventDetail
            {
                CalendarTimeZoneId = x.CalendarTimeZoneId,
                Id = x.Id,
                Description = x.Description,
                Name = x.Name,
                Type = x.Type,
                Address = x.Address,
                GeoId = x.GeoId,
                IsFree = x.IsFree,
                DurationInSeconds = x.DurationInSeconds,
                Sequence = x.Sequence,
                Status = x.Status,
                CancelledAt = x.CancelledAt,
                ExternalId = x.ExternalId,
                HasMaterials = x.HasMaterials,
                IsPrivate = x.IsPrivate,
                OwnerId = x.OwnerId,
                IsAllDay = x.IsAllDay,
                CalendarId = x.CalendarId,
                HasParticipant = x.HasParticipant,
                Category = category,
                LastModificationDate = x.LastModificationDate,
                Uid = x.Uid,
                ParentId = x.ParentId,
                EndTimeZoneId = x.EndTimeZoneId,
                TimeZoneId = x.TimeZoneId,
                Timestamp = x.Timestamp,
                OrganizerId = x.OrganizerId,
                RecurrenceDt = x.RecurrenceDt,
                RecurringId = x.RecurringId,
                StartDate = x.StartDate,
                OriginalId = x.OriginalId,
                AccessType = x.AccessType,
                CreatorId = x.CreatorId,
                ResponseSendStatus = x.ResponseSendStatus,
                ResponseSendStatusTimestamp = x.ResponseSendStatusTimestamp,
                ResponseTimestamp = x.ResponseTimestamp
            };

            // A recurrence id on an event of type None gives no Recurring. The recurrence's
            // StartDate is the detail's own StartDate, because the recurrence row's start is not
            // selected.
            if (x.RecurringId != null && x.Type != EventRecurringType.None)
            {
                res.Recurring = new EventRecurring
                {
                    EndDate = x.EndDate,
                    StartDate = x.StartDate,
                    Id = x.RecurringId.Value,
                    Interval = x.RecurringInterval,
                    Hours = x.Hours,
                    Minutes = x.Minutes,
                    Seconds = x.Seconds,
                    DayOfWeek = x.RecurringDayOfWeek,
                    DayNumber = x.RecurringDayNumber,
                    MonthNumber = x.RecurringMonthNumber,
                    WeekNumber = x.RecurringWeekNumber,
                    Count = x.Count
                };
            }

            return res;
        }

        public List<EventDeletedData> GetDeletedEvent(long calendarId, string uid)
        {
            // Both must match; a null uid matches nothing.
            const string sql = "SELECT [Id],[CalendarId],[Uid],[LastModificationDate] FROM [dbo].[EventDeleted] WHERE [CalendarId]=@calendarId AND [Uid]=@uid";

            using var conn = GetConnection();
            return conn.Query<EventDeletedData>(sql, new { calendarId, uid }, commandType: CommandType.Text).ToList();
        }

        public void InsertParticipants(long eventDetailId, List<EventParticipant> participants, ISessionContext sessionContext = null)
        {
            // A null list throws; an empty one does nothing.
            ArgumentNullException.ThrowIfNull(participants);

            using var conn = GetConnection();
            // Each participant takes a lookup and then an update or an insert, all on the same
            // connection, with no statement spanning the list. An exception partway through leaves
            // the earlier items written.
            foreach (var item in participants)
            {
                // One parameter object serves both the lookup and the insert. Visit stays null
                // when unset, and the enums are sent as integers.
                var parameters = new { EventId = eventDetailId, item.EntityId, EntityType = (int)item.EntityType, Visit = (int?)item.Visit, AccessType = (int)item.AccessType };
                var id = conn.ExecuteScalar<long?>(
                    "SELECT [Id] FROM [dbo].[EventParticipants] WHERE [EventId]=@EventId AND [EntityId]=@EntityId AND [EntityType]=@EntityType",
                    parameters);

                // An existing participant keeps its Id and gets only Visit and AccessType.
                if (id != null)
                {
                    // The id that was found is written back into the caller's item.
                    item.Id = id.Value;
                    conn.Execute(
                        "UPDATE [dbo].[EventParticipants] SET [Visit]=@Visit,[AccessType]=@AccessType WHERE [Id]=@Id",
                        new { item.Id, Visit = (int?)item.Visit, AccessType = (int)item.AccessType });
                }
                else
                {
                    // OUTPUT INSERTED.[Id] returns the new row's id, which is set on the item.
                    // Example: a list with one known contact and one new contact updates the first
                    // row and inserts the second, and both items end with ids.
                    item.Id = conn.ExecuteScalar<long>(
                        "INSERT INTO [dbo].[EventParticipants]([EventId],[EntityId],[EntityType],[Visit],[AccessType]) OUTPUT INSERTED.[Id] VALUES(@EventId,@EntityId,@EntityType,@Visit,@AccessType)",
                        parameters);
                }
            }
        }

        public EventCustomization SaveCustomization(EventCustomization customization, ISessionContext sessionContext = null)
        {
            ArgumentNullException.ThrowIfNull(customization);
            // Inserted when missing, then updated and returned; a null category is stored as 0.
            const string sql = @"INSERT INTO [dbo].[EventCustomization]
								([EventId], [UserId], [CategoryId], [UpdateDefaultNotifications])
								SELECT @eventId, @userId, @categoryId, @updateDefaultNotifications WHERE NOT EXISTS (SELECT ec.[UserId] FROM [dbo].[EventCustomization] as ec WHERE ec.[EventId]=@eventId AND ec.[UserId]=@userId);
					UPDATE [dbo].[EventCustomization]
					   SET [CategoryId]=@categoryId, [UpdateDefaultNotifications]=@updateDefaultNotifications
					   OUTPUT INSERTED.[EventId], INSERTED.[UserId], INSERTED.[CategoryId], INSERTED.[UpdateDefaultNotifications]
					   WHERE [EventId]=@eventId AND [UserId]=@userId;";

            // Example: a null CategoryId is sent as 0 and stored as 0, and the returned
            // customization carries 0, not null.
            var args = new
            {
                eventId = customization.EventId,
                userId = customization.UserId,
                categoryId = customization.CategoryId ?? 0,
                updateDefaultNotifications = customization.UpdateDefaultNotifications
            };

            using var conn = GetConnection();
            // The INSERT returns no rows, so the one row read is the UPDATE's OUTPUT; QuerySingle
            // throws if the update matched no rows or several.
            return conn.QuerySingle<EventCustomization>(sql, args);
        }

        public void UpdateNotificationsPresence(List<long> ids, NotificationsPresence presence, ISessionContext context = null)
        {
            using var conn = GetConnection();
            // Dapper expands IN @ids into one parameter per id, and presence is stored as its
            // integer value.
            conn.Execute("UPDATE [dbo].[EventDetails] SET [NotificationsPresence] = @presence WHERE [Id] IN @ids", new { presence = (int)presence, ids });
        }

        public List<EventParticipantInfo> GetParticipantsInfo(long eventId, ISessionContext sessionContext = null)
        {
            // A participant whose contact is gone still appears, with null name and email.
            var sql = "SELECT p.[EntityId] as [ContactId], c.[FullName], c.[Email] FROM [dbo].[EventParticipants] p " +
                      "LEFT JOIN [dbo].[Contacts] c ON c.[Id] = p.[EntityId] " +
                      $"WHERE p.[EntityType]={(int)EntityTypes.Contact} AND p.[EventId]=@eventId";

            using var conn = GetConnection();
            // Only contact participants are read, and ContactId is the participant's EntityId.
            return conn.Query<EventParticipantInfo>(sql, new { eventId }, commandType: CommandType.Text).ToList();
        }

        public List<EventDetail> GetEvent(string uid, long ownerId, ISessionContext sessionContext)
        {
            using var conn = GetConnection();
            // Every row with this uid and owner is returned, fully mapped.
            return conn.Query<EventInternal>(SelectEventDetails + "where ed.[Uid]=@uid and ed.[OwnerId]=@ownerId", new { uid, ownerId }, commandType: CommandType.Text)
                .Select(MapEventDetail)
                .ToList();
        }

        public List<EventDetail> GetCalendarItems(long calendarId)
        {
            // Only LastModificationDate and Uid, enough to compare a calendar's contents.
            const string sql = "SELECT [LastModificationDate],[Uid] FROM [dbo].[EventDetails] WHERE [CalendarId]=@calendarId";
            using var conn = GetConnection();
            // The rows map straight onto EventDetail, so all other properties keep their defaults.
            return conn.Query<EventDetail>(sql, new { calendarId }, commandType: CommandType.Text).ToList();
        }

        public void SaveTime(EventDetail data, ISessionContext sessionContext = null)
        {
            // The event and every copy of it (OriginalId equal to the id) get the new time.
            const string sql = "UPDATE [dbo].[EventDetails] SET [StartDate]=@StartDate,[DurationInSeconds]=@DurationInSeconds WHERE [Id]=@Id or [OriginalId]=@Id";
            using var conn = GetConnection();
            // Only data's Id, StartDate and DurationInSeconds are referenced by the statement.
            conn.Execute(sql, data, commandType: CommandType.Text);
        }

        public void DeleteEventLinks(long eventId, List<long> ownerIds, ISessionContext sessionContext)
        {
            // Only the copies of the listed owners go; the original row stays.
            const string sql = "DELETE FROM [dbo].[EventDetails] WHERE [OriginalId]=@eventId AND [OwnerId] IN @ownerIds;";
            using var conn = GetConnection();
            // Dapper expands ownerIds into one parameter per owner.
            conn.Execute(sql, new { eventId, ownerIds }, commandType: CommandType.Text);
        }

        public bool HasMaterials(long eventId, ISessionContext sessionContext)
        {
            using var conn = GetConnection();
            // The CASE always yields one row, and its bit is read as the bool.
            return conn.QueryFirst<bool>(
                "SELECT CAST(CASE WHEN EXISTS (SELECT 1 FROM [dbo].[EventMaterials] WHERE [EventId]=@eventId) THEN 1 ELSE 0 END AS bit)",
                new { eventId }, commandType: CommandType.Text);
        }

        public List<EventDetailShortInfo> GetShortEventDetails(long calendarId, long userId, long offset, int pageSize, ISessionContext sessionContext = null)
        {
            // Events starting after now (UTC), in start order; offset counts rows.
            const string sql = SelectEventDetails + "WHERE ed.[CalendarId] = @calendarId AND ed.[StartDate] > GETUTCDATE() ORDER BY ed.[StartDate] OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY";

            using var conn = GetConnection();
            // The full detail columns are read, but only those matching EventDetailShortInfo's
            // properties are set. Example: offset 40 with pageSize 20 gives the 41st to 60th
            // upcoming events.
            return conn.Query<EventDetailShortInfo>(sql, new { calendarId, pageSize, offset }, commandType: CommandType.Text).ToList();
        }

        public EventDetail GetEvent(long eventId, ISessionContext sessionContext)
        {
            using var conn = GetConnection();
            // Null when no detail has the id.
            var ev = conn.QueryFirstOrDefault<EventInternal>(SelectEventDetails + "where ed.[Id] = @eventId", new { eventId }, commandType: CommandType.Text);

            return ev == null ? null : MapEventDetail(ev);
        }

        public List<EventDetail> GetEventsByUid(string uid, ISessionContext sessionContext = null)
        {
            // Events of every owner with this uid; a blank uid gives none.
            if (string.IsNullOrWhiteSpace(uid))
            {
                return [];
            }

            using var conn = GetConnection();
            return conn.Query<EventInternal>(SelectEventDetails + "where ed.[Uid]=@uid", new { uid }, commandType: CommandType.Text)
                .Select(MapEventDetail)
                .ToList();
        }

        /// <summary>
        /// Every state change raises Sequence and sets the modification date; the date only when
        /// updateDate (a null newDate clears it), the uid only when one is given.
        /// </summary>
        public EventDetail UpdateEventState(long detailId, EventStatus status, DateTime? cancelledAt, bool updateDate, DateTime? newDate, ISessionContext ctx, string newUid = null)
        {
            // Every call raises Sequence by one and stamps LastModificationDate with the server's
            // UTC time, even when the status and date are unchanged.
            var sb = new StringBuilder("UPDATE [dbo].[EventDetails] SET [Status]=@Status, [CancelledAt]=@CancelledAt, [LastModificationDate]=GETUTCDATE(), [Sequence]=[Sequence] + 1");

            var p = new DynamicParameters();
            p.Add("@Id", detailId);
            p.Add("@Status", (int)status);
            // cancelledAt is always written, so passing null clears CancelledAt.
            p.Add("@CancelledAt", cancelledAt);

            // Example: updateDate true with newDate null sets StartDate to NULL. With updateDate
            // false, StartDate is left alone whatever newDate holds.
            if (updateDate)
            {
                sb.Append(", [StartDate]=@StartDate");
                p.Add("@StartDate", newDate);
            }

            // A null or empty newUid leaves the uid unchanged.
            if (!string.IsNullOrEmpty(newUid))
            {
                sb.Append(", [Uid]=@Uid");
                p.Add("@Uid", newUid);
            }

            // In a T-SQL UPDATE, OUTPUT goes before WHERE and returns the values as they are after
            // the change.
            sb.Append(" OUTPUT INSERTED.[Id], INSERTED.[OwnerId], INSERTED.[CalendarId], INSERTED.[StartDate], INSERTED.[Status], INSERTED.[CancelledAt], INSERTED.[LastModificationDate], INSERTED.[Sequence], INSERTED.[Uid] WHERE [Id]=@Id;");

            using var conn = GetConnection();
            var result = conn.QueryFirstOrDefault<EventInternal>(sb.ToString(), p);
            // If no row has detailId, nothing is changed and null is returned.
            if (result == null)
            {
                return null;
            }

            // Only the nine output columns are set on the returned detail; Name, Type and the rest
            // keep their defaults.
            return new EventDetail
            {
                Id = result.Id,
                OwnerId = result.OwnerId,
                CalendarId = result.CalendarId,
                StartDate = result.StartDate,
                Status = result.Status,
                CancelledAt = result.CancelledAt,
                LastModificationDate = result.LastModificationDate,
                Sequence = result.Sequence,
                Uid = result.Uid
            };
        }

        /// <summary>
        /// Writes only the response fields chosen by the flags, from the given detail.
        /// </summary>
        public void UpdateResponseStatus(EventDetail eventDetail, EventFields fields, ISessionContext ctx)
        {
            // Example: ResponseTimestamp | ResponseStatus gives SET
            // [ResponseTimestamp]=@ResponseTimestamp,[ResponseSendStatus]=@ResponseSendStatus
            // WHERE [Id]=@Id.
            var set = new List<string>();
            if (fields.HasFlag(EventFields.ResponseTimestamp))
            {
                set.Add("[ResponseTimestamp]=@ResponseTimestamp");
            }

            if (fields.HasFlag(EventFields.ResponseStatus))
            {
                set.Add("[ResponseSendStatus]=@ResponseSendStatus");
            }

            if (fields.HasFlag(EventFields.ResponseSendStatusTimestamp))
            {
                set.Add("[ResponseSendStatusTimestamp]=@ResponseSendStatusTimestamp");
            }

            using var conn = GetConnection();
            // The values come from eventDetail's properties of the same names, Id included.
            conn.Execute("UPDATE [dbo].[EventDetails] SET " + string.Join(",", set) + " WHERE [Id]=@Id", eventDetail);
        }

        public void UpdateParticipantNotifyStatus(EventNotifySendStatus status, DateTime dt, List<long> participants, ISessionContext ctx)
        {
            // participants holds EventParticipants row ids, not contact ids. The status enum is
            // sent as its integer value, and dt is stored as given.
            const string sql = "UPDATE [dbo].[EventParticipants] SET [NotifyStatus]=@status, [NotifyStatusTimestamp]=@dt WHERE [Id] IN @participants";
            using var conn = GetConnection();
            conn.Execute(sql, new { status, dt, participants });
        }
    }
}
