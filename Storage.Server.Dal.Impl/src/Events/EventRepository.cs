/*
 * Stores and reads calendar events in SQL Server through Dapper. It covers shared event details,
 * the per-occurrence event rows that point at them, recurrence links, per-user category
 * customizations, participants, attached materials and deletion records. Every public method opens
 * its own connection from the base class and runs one text command, often a batch of statements,
 * before disposing it. The list queries share FillCondition, which collects WHERE fragments and
 * bound parameters that SqlHelper.GetWhere joins with AND into the {0} slot of a select template.
 * Rows then map through MapDetails and Map. Save(EventDetail) reloads the stored detail through
 * Get(long) to choose between an owner write and a per-user customization, and it persists the
 * recurrence first so that its Id can go into the detail row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Contracts;
using System.Text.Json;
using Storage.Server.Contracts.Events;
using Dapper;
using Microsoft.Extensions.Configuration;
using Storage.Server.Contracts.Models;
using System.Globalization;
using System.Linq.Expressions;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Std = System.Data;
using Storage.Server.Contracts.Helpers;
using System.Runtime;

namespace Storage.Server.Dal.Impl.Events
{
    public sealed partial class EventRepository : RepositoryBase, IEventRepository
    {
		private readonly IEventRecurringRepository _eventRecurringRepository;

		
		private IEventRepository _iEventRepositoryImplementation ;

		
		public EventRepository(IEventRecurringRepository eventRecurringRepository) : base(ConstsRepositories.StorageServerConnection)
		{
			_eventRecurringRepository = eventRecurringRepository;
		}

        /// <summary>
        /// Returns the detail Id stored for a Uid under one owner. It returns 0 without querying
        /// when uid is null or empty. The sessionContext argument is not read.
        /// </summary>
        public long Get(string uid, long ownerId, ISessionContext sessionContext = null)
        {

            if (string.IsNullOrEmpty(uid))
                return 0;


            const string sql = "SELECT ed.[Id]  FROM [EventDetails] ed  WHERE ed.[Uid]=@uid AND ed.[OwnerId]=@ownerId";

            using var conn = GetConnection();
            var p = new DynamicParameters();
            p.Add("@uid", uid);
            p.Add("@ownerId", ownerId);
            // FirstOrDefault on a long sequence yields 0 when no row matches, so 0 means "not
            // found". With several matching rows the first one returned wins, because there is no
            // ORDER BY.
            var id = conn.Query<long>(sql, p, commandType: Std.CommandType.Text).FirstOrDefault();
            return id;
        }

        /// <summary>
        /// Reports whether any detail row carries the given external id. A null or empty id returns
        /// false without touching the database.
        /// </summary>
        public bool IsExists(string externalId)
        {

            if (string.IsNullOrEmpty(externalId))
                return false;


            const string sql = "SELECT ed.[Id]  FROM [EventDetails] ed  with(nolock) WHERE ed.[ExternalId]=@ExternalId ";

            using var conn = GetConnection();
            var p = new DynamicParameters();
            p.Add("@externalId", externalId);
            // Any() reduces the selected ids to a yes/no answer, and the ids themselves are
            // discarded.
            var id = conn.Query<long>(sql, p, commandType: Std.CommandType.Text).Any();
            return id;
        }

        /// <exception cref="ArgumentNullException">If request is null</exception>
        public List<Event> Get(EventDataRequest request, ISessionContext sessionContext = null)
        {
            ArgumentNullException.ThrowIfNull(request);
            // Events is the driving table, so each occurrence row yields one result. Details and
            // calendars are inner-joined, so a detail whose calendar row is missing drops out.
            // Categories and recurrences are left-joined, so their columns arrive as null when
            // absent, which MapDetails checks through CategoryId and RecurringId. The template
            // contains no braces other than {0}, which string.Format below relies on.
            const string sql = @"SELECT ed.[Timestamp],ed.[TimeZoneId],ed.[EndTimeZoneId],ed.[IsAllDay],ed.[ParentId],ed.[Uid],ed.[Id],entity.Id as EventId
							  ,ed.[OwnerId]
							  ,entity.[Date],er.StartDate,er.EndDate,ed.Id as [DetailId]
							  ,ed.[CalendarId]
							  ,ed.[Type]
							  ,entity.[Status]
							  ,ed.[DurationInSeconds]
							  ,ed.[Description]
							  ,ed.[Address]
							  ,ed.[GeoId]
							  ,entity.[LastModificationDate],ed.[Name]
							  ,ed.[IsPrivate]
							  ,ed.[HasMaterials] ,ed.[HasParticipant]
							  ,ed.[ExternalId]
		     				  ,er.[Id] as RecurringId      
							  ,er.[Interval] as RecurringInterval
							  ,er.[Hours] as Hours,er.[Minutes] as Minutes
							  ,er.[Seconds] as Seconds
							  ,er.[DayNumber] as RecurringDayNumber
							  ,er.[MonthNumber] as RecurringMonthNumber
							  ,er.[WeekNumber] as RecurringWeekNumber
							  ,er.[DayOfWeek] as RecurringDayOfWeek
							,er.[Count] as Count
							,ec.[Id] as CategoryId
							,ec.[Name] as CategoryName
							,ec.[Order] as CategoryOrder
							,ec.[IconId] as CategoryIconId
						
						  FROM [dbo].[Events] entity with(nolock)
						  INNER JOIN [EventDetails] ed  with(nolock) ON ed.Id=entity.[DetailId]
						  INNER JOIN [dbo].[Calendars] c with(nolock) ON c.Id=ed.[CalendarId]
						  LEFT JOIN [dbo].[EventCategories] ec with(nolock) ON ec.Id=ed.CategoryId
						  LEFT JOIN [dbo].[EventRecurring] er with(nolock) ON er.Id=ed.[RecurringId]
						  {0}";


            var condition = new List<string>();
            var p = new DynamicParameters();
            // FillCondition fills both the fragment list and the parameter bag, so the fragments
            // and their @ names always travel together into the same command.
            FillCondition(request, condition, p);
            var sw = SqlHelper.GetWhere(condition, " AND ");
            var effectiveSql = string.Format(sql, sw);
            using var conn = GetConnection();
            // Each joined row becomes one Event through Map, so a detail with several occurrence
            // rows appears once per occurrence.
            return conn.Query<EventInternal>(effectiveSql, p, commandType: Std.CommandType.Text).Select(Map).ToList();
        }

        /// <summary>
        /// Builds the filter in two layers. Ownership alternatives (calendar ids, the participation
        /// test, explicit event ids) are ORed into one parenthesised group, and the date window and
        /// the text search are then added as separate fragments that the caller ANDs together.
        /// Example: CalendarIds {3,5} and EventIds {9} give "(ed.[CalendarId] IN (3,5) OR ed.[Id]
        /// IN (9))".
        /// </summary>
        private static void FillCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
        {
            var ownerCondition = new List<string>();
            if (request.CalendarIds.FastAny())
            {
                // The ids are written into the SQL text as a comma-separated literal list rather
                // than bound as parameters.
                var ids = string.Join(",", request.CalendarIds);
                ownerCondition.Add($"ed.[CalendarId] IN ({ids})");
                // The participation alternative is added only when calendar ids are present and a
                // user is supplied. It lets events outside those calendars match when the user's
                // contact takes part in them.
                if (request.IsCheckParticipation && request.User != null)
                {
                    GetCondition(request, ownerCondition, p);
                }
            }

            if (request.EventIds.FastAny())
            {
                ownerCondition.Add($"ed.[Id] IN ({string.Join(',', request.EventIds)})");
            }
        
            // The parentheses keep the OR alternatives from binding with the AND-ed date and text
            // fragments that follow.
            if (ownerCondition.FastAny())
                condition.Add($"({string.Join(" OR ", ownerCondition)})");

            // With both bounds set, a row passes when its recurrence has no dates at all, covers
            // StartDate, covers EndDate, or lies inside the window. Example: for a window of Jan
            // 10–20, a recurrence of Jan 1–15 passes the first range test (Jan 1 <= Jan 10 < Jan
            // 15), and one of Jan 12–18 passes the last. Rows without a recurrence have null er
            // dates and always pass, so entity.[Date] is not compared here.
            if (request.StartDate != null && request.EndDate != null)
            {
                p.Add("@StartDate", request.StartDate);
                p.Add("@EndDate", request.EndDate);
                condition.Add($"""
								((er.StartDate is null AND er.EndDate is null) OR ((er.StartDate is null OR er.StartDate <= @StartDate) AND (er.EndDate is null OR @StartDate<er.EndDate))
								OR  ((er.StartDate is null OR er.StartDate <= @EndDate) AND (er.EndDate is null OR @EndDate<er.EndDate))
								OR  ((er.StartDate is null OR er.StartDate > @StartDate) AND (er.EndDate is null OR @EndDate>=er.EndDate)))
								"""
                );
            }
            else if (request.StartDate != null)
            {
                p.Add("@StartDate", request.StartDate);
                // With only a start date, a row passes when its recurrence begins on or after that
                // date, or has no start.
                condition.Add($"""
								(er.StartDate is null OR er.StartDate>=@StartDate)
								"""
                );
            }
            else if (request.EndDate != null)
            {
                // With only an end date, a row passes when its recurrence is open-ended or ends on
                // or after that date.
                p.Add("@EndDate", request.EndDate);
                condition.Add($"""
								(er.EndDate is null OR er.EndDate>=@EndDate)
								"""
                );
            }

            //name , description or participants
            if (!string.IsNullOrEmpty(request.Query))
            {
                // The search text is bound as a parameter, and the % wildcards are added inside
                // the SQL. Any % or _ the user types therefore still act as LIKE patterns.
                p.Add("@like", request.Query);
                // A row matches on its name, its description, or the FullName of any contact
                // linked to it as a participant.
                condition.Add(
                    $"(ed.[Name] like '%'+@like+'%' OR ed.[Description] like '%'+@like+'%' OR " +
                    $"(EXISTS (SELECT TOP 1 1 FROM [dbo].[EventParticipants] ep with(nolock)" +
                    "\n\t\t\t\t\t\t\tINNER JOIN [dbo].[Contacts] cont with(nolock) ON cont.Id= ep.[EntityId] AND cont.[FullName] like '%'+@like+'%'" +
                    $"\n\t\t\t\t\t\t\t\tWHERE ep.EventId=ed.id AND ep.[EntityType]={(int)EntityTypes.Contact})))"
                );
            }
        }


        /// <summary>
        /// Adds one ownership alternative: the event is flagged as having participants and the
        /// request user's ContactId appears among its contact participants. Events in
        /// AvailableCalendarIds are excluded from this alternative when that list is non-empty. The
        /// fragment is appended to the caller's ownership list, so it ORs with the calendar match.
        /// </summary>
        private static void GetCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
        {
            var user = request.User;
            p.Add("@userId", user.Id);
			p.Add("@contactId", user.ContactId);
            var insideConditions = new List<string>();
            var exceptCal = string.Empty;
            if (request.AvailableCalendarIds.FastAny())
            {
                var calenars = string.Join(",", request.AvailableCalendarIds);
                // The prefix ends with "AND " so it can sit directly in front of the
                // HasParticipant test. Example: AvailableCalendarIds {1,2} yields
                // "(ed.[CalendarId] NOT IN (1,2) AND  ed.[HasParticipant]=1 AND EXISTS(...))".
                exceptCal = $"ed.[CalendarId] NOT IN ({calenars}) AND ";
            }


            insideConditions.Add($"({exceptCal} ed.[HasParticipant]=1 AND" +
                                $"\t\t\t\t\t EXISTS ( SELECT top 1 1 FROM [dbo].[EventParticipants] AS ep " +
                                $" WHERE ep.[EventId]=ed.[Id] AND " +
                                $" (ep.[EntityId]=@contactId AND ep.[EntityType]={(int)EntityTypes.Contact}) ))");

            // insideConditions holds a single entry, so the OR join just returns that fragment
            // wrapped in another pair of parentheses.
            condition.Add($"({string.Join(" OR ", insideConditions)})");
        }

        /// <summary>
        /// Returns only details that have a recurrence, because the query starts from
        /// EventRecurring and inner-joins the details. It shares FillCondition with the event
        /// listing, so the same request filters apply. It is the only query here that selects the
        /// calendar's time zone as CalendarTimeZoneId; the other reads leave that property unset.
        /// </summary>
        public List<EventDetail> GetRecurring(EventDataRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            const string sql = @"SELECT ed.[Timestamp],c.[TimeZoneId] as[CalendarTimeZoneId],ed.[TimeZoneId],ed.[EndTimeZoneId],ed.[IsAllDay],ed.[LastModificationDate],ed.[Uid],ed.[Id]
							  ,ed.[OwnerId],er.StartDate,er.EndDate,ed.Id as [DetailId]
							  ,ed.[CalendarId]
							  ,ed.[Type]
							  ,ed.[DurationInSeconds]
							  ,ed.[Description]
							  ,ed.[Address]
							  ,ed.[GeoId]
							  ,ed.[Name]
							  ,ed.[IsPrivate]
							  ,ed.[HasMaterials] ,ed.[HasParticipant]
							  ,ed.[ExternalId]
		     				  ,er.[Id] as RecurringId      
							  ,er.[Interval] as RecurringInterval
							  ,er.[Hours] as Hours,er.[Minutes] as Minutes
							  ,er.[Seconds] as Seconds
							  ,er.[DayNumber] as RecurringDayNumber
							  ,er.[MonthNumber] as RecurringMonthNumber
							  ,er.[WeekNumber] as RecurringWeekNumber
							  ,er.[DayOfWeek] as RecurringDayOfWeek,er.[Count]
							,ec.[Id] as CategoryId
							,ec.[Name] as CategoryName
							,ec.[Order] as CategoryOrder
							,ec.[IconId] as CategoryIconId
						
						  FROM [dbo].[EventRecurring] er with(nolock)
						  INNER JOIN [EventDetails] ed  with(nolock) ON ed.RecurringId=er.[Id]
						  INNER JOIN [dbo].[Calendars] c with(nolock) ON c.Id=ed.[CalendarId]
						  LEFT JOIN [dbo].[EventCategories] ec with(nolock) ON ec.Id=ed.CategoryId
						  {0}";


            var condition = new List<string>();
            using var conn = GetConnection();
            var p = new DynamicParameters();
            FillCondition(request, condition, p);
            var sw = SqlHelper.GetWhere(condition, " AND ");
            var effectiveSql = string.Format(sql, sw);
            // MapDetails is used instead of Map because no Events row is joined, so occurrence
            // Date, Status and event id are not available.
            return conn.Query<EventInternal>(effectiveSql, p, commandType: Std.CommandType.Text)
                .Select(MapDetails).ToList();
        }


        /// <summary>
        /// Wraps the detail in an Event. Event.Id is set to the detail Id, and the Events row id
        /// goes into SingleId. Save(Event) depends on this split to update the right occurrence
        /// row.
        /// </summary>
        private static Event Map(EventInternal x)
        {
            var details = MapDetails(x);
            return new Event()
            {
                Id = x.DetailId,
                Status = x.Status,
                LastModificationDate = x.LastModificationDate,
                Date = x.Date,
                Details = details,
                SingleId = x.EventId
            };
        }

        /// <summary>
        /// Builds the nested category and recurrence only when their left-joined ids are non-null.
        /// Otherwise Category and Recurring stay null. Columns a query does not select keep the
        /// defaults of EventInternal.
        /// </summary>
        private static EventDetail MapDetails(EventInternal x)
        {
            EventCategory category = null;
            if (x.CategoryId.HasValue)
            {
                category = new EventCategory()
                {
                    Id = x.CategoryId.Value,
                    Name = x.CategoryName,
                    Order = x.CategoryOrder,
                    IconId = x.CategoryIconId,
                };
            }

            var c = new EventDetail()
            {
		CalendarTimeZoneId = x.CalendarTimeZoneId,
                Id = x.DetailId,
                Description = x.Description,
                Name = x.Name,
                Type = x.Type,
                Address = x.Address,
                GeoId = x.GeoId,
                IsFree = x.IsFree,
                DurationInSeconds = x.DurationInSeconds,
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
                TimeZoneId = x.TimeZoneId,
                EndTimeZoneId = x.EndTimeZoneId,
                Timestamp = x.Timestamp,
            };
            if (x.RecurringId.HasValue)
            {
                c.Recurring = new()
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
                    Count = x.Count,
                };
            }

            return c;
        }

        /// <summary>
        /// Сохранение информации о событии в зависимости от типа события. Если событие добавляется в календарь с типом - Входящие или например у события устанавливается другая катеогория, тогда происходит только сохранение кастомизации события для конкретного пользователя.
        /// </summary>
        /// <param name="data">Данные о событии</param>
        public EventDetail Save(EventDetail data, ISessionContext sessionContext = null)
        {
            ArgumentNullException.ThrowIfNull(data);
            // The owner update rewrites the descriptive columns and the modification time only.
            // CalendarId, OwnerId, RecurringId, Uid, HasMaterials and HasParticipant keep their
            // stored values on this path.
            var updateCommon = @"UPDATE [dbo].[EventDetails]
					   SET [TimeZoneId]=@TimeZoneId,[EndTimeZoneId]=@EndTimeZoneId,[IsAllDay]=@IsAllDay,[ParentId]=@ParentId
						  ,[Type] = @Type, [Name]=@name
						  ,[DurationInSeconds] = @DurationInSeconds
						  ,[Description] = @Description
						  ,[Address] = @Address,[Place] = @Place
						  ,[GeoId] = @GeoId
						  ,[LastModificationDate] = getutcdate()
						  ,[IsPrivate] = @IsPrivate
						  ,[ExternalId] = @ExternalId
					 WHERE [Id]=@Id;";

            string insert;

            if (data.Id != 0)
            {
                // Existing details are reloaded so that the stored owner, not the caller's copy,
                // decides which path runs.
                var current = Get(data.Id);
                //если владелец события например в календаре заметок - Входящие, то устанавливаем только кастомизацию события
                if (current.Details.OwnerId != data.CurrentUserId)
                {
                    // A caller who does not own the detail only gets a per-user category
                    // customization. The detail row, the recurrence and the flags are left as
                    // stored, and data is returned unmodified.
                    return SaveCustomization(data);
                }
                //если сохранение для владельца исходного события, то сохраняем кастомизацию
                updateCommon += @"UPDATE [dbo].[EventDetails] SET [CategoryId]=@categoryId
					   WHERE [Id]=@Id;";
            }


            // The recurrence is saved before the detail row is written, on both the insert and the
            // update path, and the returned object replaces data.Recurring so its Id feeds
            // @RecurringId.
            if (data.Recurring != null)
            {
                data.Recurring = _eventRecurringRepository.Save(data.Recurring, SaveEventRecurringOptions.Full);
            }


            // A missing Uid is filled with a new GUID string before the insert, and the value
            // stays on the returned object.
            if (string.IsNullOrEmpty(data.Uid)) data.Uid = Guid.NewGuid().ToString();
            // The flag is derived from the Participants list, not taken from the caller. The
            // participant rows themselves are written only by SaveParticipants.
            data.HasParticipant = data.Participants.FastAny();
            // The trailing select @@identity makes the batch return the new row's identity, which
            // ExecuteScalar reads below.
            insert = @"INSERT INTO [dbo].[EventDetails]
					   ([TimeZoneId],[EndTimeZoneId],[IsAllDay],[Uid],[OwnerId],[ParentId]
					   ,[CalendarId]
					   ,[CategoryId]
					   ,[RecurringId]
					   ,[Type]
					   ,[Name]
					   ,[ExternalId]
					   ,[Description]
					   ,[DurationInSeconds]
					   ,[Place]
					   ,[Address]
					   ,[GeoId]
					   ,[IsPrivate]
					   ,[HasMaterials],[HasParticipant])
				 VALUES
					   (@TimeZoneId,@EndTimeZoneId,@IsAllDay,@Uid,@OwnerId,@ParentId
					   ,@CalendarId,@CategoryId
					   ,@RecurringId
					   ,@Type
					   ,@Name
						,@ExternalId
						,@Description
					   ,@DurationInSeconds
					   ,@Place
					   ,@Address
					   ,@GeoId
					   ,@IsPrivate
					   ,@HasMaterials,@HasParticipant
					   );
			        select @@identity;";

            // One parameter object serves both statements. Category and recurrence ids are
            // flattened here: a missing category becomes 0, while a missing recurrence becomes
            // null.
            var pp = new
            {
                data.Id,
                data.Name,
                data.IsAllDay,
                categoryId = data.Category?.Id ?? 0,
                recurringId = data.Recurring?.Id,
                data.Address,
                data.ExternalId,
                data.Description,
                data.DurationInSeconds,
                data.Place,
                data.HasMaterials,
                data.Type,
                data.GeoId,
                data.CalendarId,
                data.IsPrivate,
                data.OwnerId,
                data.ParentId,
                data.HasParticipant,
                data.Uid,
                data.TimeZoneId,
                data.EndTimeZoneId
            };

            using (var conn = GetConnection())
            {
                // An Id of 0 marks a new detail. The insert's identity is written back into
                // data.Id; otherwise the prepared update batch runs.
                if (data.Id == 0)
                {
                    data.Id = conn.ExecuteScalar<long>(insert, pp, commandType: Std.CommandType.Text);
                }
                else
                    conn.Execute(updateCommon, pp, commandType: Std.CommandType.Text);
            }

            // The same instance is returned, possibly with Id, Uid, HasParticipant and Recurring
            // changed along the way.
            return data;
        }


        /// <summary>
        ///  Сохраняет кастомизации событий для определеного пользователя ( удаление события из календаря или смена категории события).
        /// </summary>
        /// <param name="data">Данные о событии</param>
        private EventDetail SaveCustomization(EventDetail data)
        {
            // Upserts one (event, user) customization in a single batch: insert when no row
            // exists, then update unconditionally. Example: the first save of event 7 for user 4
            // with category 2 inserts (7,4,2), and the update rewrites the same values. A later
            // save with category 5 skips the insert and the update sets 5.
            var insertSql =
                "WHERE NOT EXISTS (SELECT top 1 1 FROM [dbo].[EventCustomization] as ec WHERE ec.[EventId]=@eventId AND ec.[UserId]=@userId)";
            var sqlInsertCommon = @"INSERT INTO [dbo].[EventCustomization]
								([EventId], [UserId], [CategoryId])
								SELECT @eventId, @userId, @categoryId " + insertSql + ";";


            var sqlUpdateCommon =
                @"UPDATE [dbo].[EventCustomization]
					   SET [EventId]=@eventId, [UserId]=@userId, [CategoryId]=@categoryId
					   WHERE [EventId]=@eventId AND [UserId]=@userId;";

            var sqlCustommon = sqlInsertCommon + sqlUpdateCommon;
            // A missing category is stored as 0, the same convention the owner path uses.
            var ppp = new { eventId = data.Id, userId = data.CurrentUserId, categoryId = data.Category?.Id ?? 0 };

            using var conn = GetConnection();
            conn.Execute(sqlCustommon, ppp, commandType: Std.CommandType.Text);
            return data;
        }

        /// <summary>
        /// Reads the customizations of one user for a set of events. It throws ArgumentException
        /// when the id list has no entries, rather than returning an empty list.
        /// </summary>
        public List<EventCustomization> GetCustomizations(List<long> eventIds, long userId)
        {
            if (!eventIds.FastAny())
                throw new ArgumentException("Ids can't be empty");

            // Event ids are inlined as a literal IN list, while the user id is bound.
            var insertSql = $"WHERE [EventId] IN ({string.Join(',', eventIds)}) AND [UserId]=@userId";


            var sqlCustommon =
                $@"SELECT [EventId]
									   ,[UserId]
									   ,[CategoryId] FROM [dbo].[EventCustomization] {insertSql}";
            var p = new { userId };
            using var conn = GetConnection();
            return conn.Query<EventCustomization>(sqlCustommon, p, commandType: Std.CommandType.Text).ToList();
        }

        /// <summary>
        /// Removes the user's customization for one event. When no row exists the delete simply
        /// affects nothing.
        /// </summary>
        public void DeleteCustomization(long eventId, long userId)
        {
            var sqlCustommon = @"DELETE FROM [dbo].[EventCustomization]
								WHERE [EventId]=@eventId AND [UserId]=@userId;";
            var p = new { eventId, userId };
            using var conn = GetConnection();
            conn.Execute(sqlCustommon, p, commandType: Std.CommandType.Text);
        }

        public List<EventDeletedData> GetDeletedEvents(long calendarId, DateTime? time = null)
        {
            var where = new List<string>();
            where.Add($"[CalendarId]=@calendarId");
            if (time.HasValue)
            {
                where.Add($"[LastModificationDate]>=@time");
            }

            const string sqlDeleteData = @"SELECT  [Id],[CalendarId],[Uid],[LastModificationDate] FROM [dbo].[EventDeleted] {0}";

            using var conn = GetConnection();
            var p = new DynamicParameters();
            p.Add("@calendarId", calendarId);
            p.Add("@time", time);

            var sw = SqlHelper.GetWhere(where, " AND ");
            // The invariant culture is used so the formatting of the template does not depend on
            // the thread's culture.
            var effectiveSqlDeleteData = string.Format(CultureInfo.InvariantCulture, sqlDeleteData, sw);
            return conn
                .Query<EventDeletedData>(effectiveSqlDeleteData, p, commandType: Std.CommandType.Text).ToList();
        }


        /// <summary>
        /// Public entry that opens a connection and delegates to the private overload, which does
        /// all the syncing.
        /// </summary>
        public void SaveParticipants(EventDetail data, ISessionContext sessionContext = null)
        {
            ArgumentNullException.ThrowIfNull(data);
            using var connection = GetConnection();
            SaveParticipants(data, connection);
        }

        /// <summary>
        /// Runs one UPDATE per participant on the same connection, changing only AccessType and
        /// matching rows by participant Id. The updates are separate statements with no enclosing
        /// transaction.
        /// </summary>
        public void UpdateParticipants(List<EventParticipant> participants, ISessionContext sessionContext = null)
        {
            using var conn = GetConnection();
            foreach (var item in participants)
                conn.Execute("UPDATE [dbo].[EventParticipants] SET [AccessType]=@AccessType WHERE [Id]=@Id", new { item.Id, AccessType = (int)item.AccessType });
        }


        /// <summary>
        /// Identifies a participant by entity id and entity type. Interpolating the enum gives its
        /// name, so entity 12 of type Contact yields "12_Contact".
        /// </summary>
        private static string GetKey(EventParticipant x) => $"{x.EntityId}_{x.EntityType}";


        /// <summary>
        /// Syncs stored participants with data.Participants. The HasParticipant flag is written
        /// first. With an empty list, every participant and attending row of the event is deleted.
        /// Otherwise stored entries missing from the new list are removed, and each listed
        /// participant is updated in place or inserted.
        /// </summary>
        private void SaveParticipants(EventDetail data, IDbConnection connection)
        {
            var participants = data.Participants;
            var has = data.Participants.FastAny();
            var sql = @"UPDATE [dbo].[EventDetails] SET [HasParticipant]=@HasParticipant  WHERE [Id]=@Id";
            connection.Execute(sql, new { HasParticipant = has, data.Id }, commandType: Std.CommandType.Text);
            if (has)
            {
                var eItems = GetParticipants(data.Id);

                // ToDictionary throws when two incoming participants share an entity id and type.
                // By then the HasParticipant update has already run.
                var newKeys = participants.ToDictionary(GetKey);

                // Despite its name, this list holds complete DELETE statements with the ids
                // written in as literals. Contacts also lose their EventAttending row for the
                // event.
                var deletedKeys = new List<string>();
                foreach (var i in eItems)
                {
                    var key = GetKey(i);
                    if (!newKeys.ContainsKey(key))
                    {
                        deletedKeys.Add(
                            $"DELETE FROM  [dbo].[EventParticipants] WHERE [EventId]={data.Id} AND [EntityId]={i.EntityId} AND [EntityType]={(int)i.EntityType};");
                        if (i.EntityType == EntityTypes.Contact)
                        {
                            deletedKeys.Add($"DELETE FROM [dbo].[EventAttending]  where [EventId] ={data.Id} AND [ContactId]={i.EntityId};");
                        }
                    }
                }


                // Each participant's EventId is set on the caller's object. The
                // update-then-conditional-insert keeps existing rows and their Ids, changing only
                // Visit and AccessType.
                foreach (var participant in participants)
                {
                    participant.EventId = data.Id;
                    var ex = new
                    {
                        EventId = data.Id,
                        participant.EntityId,
                        participant.EntityType,
                        Visit = (int?)participant.Visit,
                        participant.AccessType
                    };
                    var sqlInsertCommon = @"UPDATE [dbo].[EventParticipants] SET [Visit]=@Visit,[AccessType]=@AccessType
										WHERE [EventId]=@EventId
										   AND [EntityId]=@EntityId
										   AND [EntityType]=@EntityType;
						INSERT INTO [dbo].[EventParticipants]
									   ([EventId]
									   ,[EntityId]
									   ,[EntityType],[Visit],[AccessType])
								 SELECT
									   @EventId
									   ,@EntityId
									   ,@EntityType,@Visit,@AccessType
										WHERE Not EXISTS(SELECT top 1 1 FROM  [dbo].[EventParticipants] with(nolock) WHERE [EventId]=@EventId
										   AND [EntityId]=@EntityId
										   AND [EntityType]=@EntityType);
						";
                    connection.Execute(sqlInsertCommon, ex, commandType: Std.CommandType.Text);
                }

                // The deletions run after the upserts as one batch, and only when something was
                // dropped from the list.
                if (deletedKeys.FastAny())
                {
                    var deletedSql = string.Join(" ", deletedKeys);
                    connection.Execute(deletedSql, null, commandType: Std.CommandType.Text);
                }
            }
            else
            {
                // No participants left, so both the participant rows and the attendance rows of
                // the event are cleared together.
                connection.Execute(
                    "DELETE FROM  [dbo].[EventParticipants] WHERE [EventId]=@EventId;" +
                    "DELETE FROM [dbo].[EventAttending]  where [EventId] =@EventId;",
                    new { EventId = data.Id }, commandType: Std.CommandType.Text);
            }
        }


        /// <summary>
        /// Сохраняет общую информацию о событии. Если событие уже было создано ранее, то данные обновляется.
        /// </summary>
        public Event Save(Event data, EventSaveOptions options, ISessionContext sessionContext = null)
        {
            // Writes one occurrence row in Events. data.Details must be set, because its Id,
            // CalendarId, OwnerId and recurrence are copied into the row.
            ArgumentNullException.ThrowIfNull(data);
            ArgumentNullException.ThrowIfNull(options);

            var insert = @"INSERT INTO [dbo].[Events]
						   ([Date]
						   ,[OwnerId]
						   ,[CalendarId]
						   ,[DetailId]
						   ,[RecurringId]
						   ,[Status]
						   ,[LastModificationDate])
					 VALUES
						   (@Date
						   ,@OwnerId
						   ,@CalendarId
						   ,@DetailId
						   ,@RecurringId
						   ,@Status
						   ,GETUTCDATE());
			        select @@identity;";

            var update = @"UPDATE [dbo].[Events]
					   SET [Date] = @Date
						  ,[Status] = @Status
						  ,[LastModificationDate] = getutcdate()
					 WHERE [Id]=@singleId";

            // Updates target SingleId when it is positive and fall back to Id otherwise. Example:
            // an Event loaded through Map with Id 40 (the detail) and SingleId 118 updates WHERE
            // [Id]=118. The insert/update choice itself still looks only at Id.
            var pp = new
            {
                data.Id,
                singleId = data.SingleId is > 0 ? data.SingleId : data.Id,
                data.Date,
                recurringId = data.Details.Recurring?.Id,
                detailId = data.Details.Id,
                data.Status,
                data.Details.CalendarId,
                data.Details.OwnerId
            };

            using var conn = GetConnection();

            {
                // On insert, data.Id receives the new Events row identity, unlike Map, which puts
                // the detail id there.
                if (data.Id == 0)
                    data.Id = conn.ExecuteScalar<long>(insert, pp, commandType: Std.CommandType.Text);
                else
                    conn.Execute(update, pp, commandType: Std.CommandType.Text);
                return data;
            }
        }

        /// <summary>
        /// Removes the recurrence's exceptions and then the recurrence row itself. Details whose
        /// RecurringId points to it are not changed by this command.
        /// </summary>
        public void DeleteRecurring(long recurringId, ISessionContext session = null)
        {
            const string sql =
                @"DELETE FROM [dbo].[EventExceptions] where [FromRecurringId] =@recurringId;DELETE FROM [dbo].[EventRecurring] where [Id]=@recurringId;";

            using var conn = GetConnection();
            conn.Execute(sql, new { recurringId }, commandType: Std.CommandType.Text);
        }

        public void ClearCalendar(long calendarId, ISessionContext sessionContext)
        {
            // Before anything is removed, each detail with a Uid leaves a (CalendarId, Uid) record
            // in EventDirectories. Every dependent delete selects through EventDetails, so the
            // EventDetails delete has to come after them, and the Events rows for the calendar go
            // last.
            const string sql = @"INSERT INTO [dbo].[EventDirectories]( [CalendarId],[Uid]) SELECT [CalendarId],[Uid] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId AND [Uid] is not null;
                        DELETE FROM [dbo].[EventDirectories] where [EventId] IN(SELECT [Id] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId); 
						DELETE FROM [dbo].[EventParticipants] where [EventId] IN(SELECT [Id] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId);
						DELETE FROM [dbo].[EventRecurring] where [Id] IN(SELECT [RecurringId] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId AND [RecurringId] is not null);
						DELETE FROM [dbo].[EventExceptions] where [FromRecurringId] IN(SELECT [RecurringId] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId);
						DELETE FROM [dbo].[EventAttending] where [EventId]  IN(SELECT [Id] FROM [dbo].[EventDetails] where [CalendarId]=@calendarId);
						DELETE FROM [dbo].[EventDetails] where [CalendarId]=@calendarId; 
						DELETE FROM [dbo].[Events] where [CalendarId]=@calendarId";

            using var conn = GetConnection();
            conn.Execute(sql, new { calendarId }, commandType: Std.CommandType.Text);
        }

        /// <summary>
        /// Удаляет событие из календаря. Данные информация о событии сохраняется в архиве для дальнейшей синхронизации.
        /// </summary>
        /// <param name="id">ID События</param>
        public void Delete(long id, ISessionContext session = null)
        {
            //если удаляется повторяющееся событие - оно будет удалено со всеми зависимыми событиями
            const string sql = @"INSERT INTO [dbo].[EventDirectories]( [CalendarId],[Uid]) SELECT [CalendarId],[Uid] FROM [dbo].[EventDetails] where [Id]=@eventId AND [Uid] is not null;
                        DELETE FROM [dbo].[EventDirectories] where EventId=@eventId; 
						DELETE FROM [dbo].[EventParticipants] where EventId=@eventId;
						DELETE FROM [dbo].[EventRecurring] where [Id] IN(SELECT [RecurringId] FROM [dbo].[EventDetails] where [Id]=@eventId AND [RecurringId] is not null); 
						DELETE FROM [dbo].[EventExceptions] where [FromRecurringId] IN(SELECT [RecurringId] FROM [dbo].[EventDetails] where [Id]=@eventId AND [RecurringId] is not null); 
						DELETE FROM [dbo].[EventAttending] where [EventId]=@eventId;
						DELETE FROM [dbo].[EventDetails] where [Id] =@eventId;	
						DELETE FROM [dbo].[Events] where [DetailId]=@eventId";

            using var conn = GetConnection();
            conn.Execute(sql, new { eventId = id }, commandType: Std.CommandType.Text);
        }

        /// <summary>
        /// Returns the categories shared by everyone (null UserId) together with those belonging to
        /// the given user.
        /// </summary>
        public List<EventCategory> GetCategories(int userId)
        {
            const string sql = @"SELECT [Id]
						  ,[Name]
						  ,[Order],[Color]
						  ,[IconId]
						  ,[Timestamp],[CustomerId],[UserId]
					  FROM [dbo].[EventCategories]  with(nolock) WHERE [UserId] is NULL OR [UserId]=@userId";

            using var conn = GetConnection();
            return conn.Query<EventCategory>(sql, new { userId }, commandType: Std.CommandType.Text).ToList();
        }

        /// <summary>
        /// Differs from Get(long) in that Events is inner-joined, so a detail without an occurrence
        /// row yields null. ParentId and the recurrence Count are not selected, and
        /// LastModificationDate comes from the Events row instead of the detail.
        /// </summary>
        public Event GetOneTime(long eventId, ISessionContext sessionContext = null)
        {
            const string sql = @"SELECT ed.[Timestamp],ed.[TimeZoneId],ed.[EndTimeZoneId],ed.[IsAllDay],ed.[Uid],ed.[Id],entity.Id as EventId
							  ,ed.[OwnerId]
							  ,entity.[Date],er.StartDate,er.EndDate,ed.Id as [DetailId]
							  ,ed.[CalendarId]
							  ,ed.[Type]
							  ,entity.[Status]
							  ,ed.[DurationInSeconds]
							  ,ed.[Description]
							  ,ed.[Address]
							  ,ed.[GeoId],ed.[HasParticipant]
							  ,entity.[LastModificationDate],ed.[Name]
							  ,ed.[IsPrivate]
							  ,ed.[HasMaterials]
							  ,ed.[ExternalId]
		     				  ,er.[Id] as RecurringId      
							  ,er.[Interval] as RecurringInterval
							  ,er.[Hours] as Hours,er.[Minutes] as Minutes
							  ,er.[Seconds] as Seconds
							  ,er.[DayNumber] as RecurringDayNumber
							  ,er.[MonthNumber] as RecurringMonthNumber
							  ,er.[WeekNumber] as RecurringWeekNumber
							  ,er.[DayOfWeek] as RecurringDayOfWeek
							,ec.[Id] as CategoryId
							,ec.[Name] as CategoryName
							,ec.[Order] as CategoryOrder
							,ec.[IconId] as CategoryIconId
						  FROM [EventDetails] ed  with(nolock)
						  INNER JOIN [dbo].[Events] entity  with(nolock) ON ed.Id=entity.[DetailId]
						  INNER JOIN [dbo].[Calendars] c with(nolock) ON c.Id=ed.[CalendarId]
						  LEFT JOIN [dbo].[EventCategories] ec with(nolock) ON ec.Id=ed.CategoryId
						  LEFT JOIN [dbo].[EventRecurring] er with(nolock) ON er.Id=ed.[RecurringId]
						  {0}";


            var condition = new List<string>();
            using var conn = GetConnection();
            var p = new DynamicParameters();
            p.Add("@id", eventId);
            condition.Add("(ed.Id=@id)");

            var sw = SqlHelper.GetWhere(condition, " AND ");
            var effectiveSql = string.Format(CultureInfo.InvariantCulture, sql, sw);
            // When a detail has several Events rows, the first one returned is used, with no
            // ordering applied; with none, the result is null.
            return conn.Query<EventInternal>(effectiveSql, p, commandType: Std.CommandType.Text).Select(Map)
                .FirstOrDefault();
        }


        /// <summary>
        /// Events is left-joined, so a detail with no occurrence row is still returned.
        /// Save(EventDetail) relies on this method to read the stored OwnerId.
        /// </summary>
        public Event Get(long eventId, ISessionContext sessionContext = null)
        {
            const string sql = @"SELECT  ed.[Timestamp],ed.[TimeZoneId],ed.[EndTimeZoneId],ed.[IsAllDay],ed.[ParentId],ed.[Uid],ed.[Id],entity.Id as EventId
							  ,ed.[OwnerId]
							  ,entity.[Date],er.StartDate,er.EndDate,ed.Id as [DetailId]
							  ,ed.[CalendarId]
							  ,ed.[Type]
							  ,entity.[Status]
							  ,ed.[DurationInSeconds]
							  ,ed.[Description]
							  ,ed.[Address]
							  ,ed.[GeoId],ed.[HasParticipant]
							  ,ed.[LastModificationDate],ed.[Name]
							  ,ed.[IsPrivate]
							  ,ed.[HasMaterials]
							  ,ed.[ExternalId]
		     				  ,er.[Id] as RecurringId      
							  ,er.[Interval] as RecurringInterval,er.[Count] as Count
							  ,er.[Hours] as Hours,er.[Minutes] as Minutes
							  ,er.[Seconds] as Seconds
							  ,er.[DayNumber] as RecurringDayNumber
							  ,er.[MonthNumber] as RecurringMonthNumber
							  ,er.[WeekNumber] as RecurringWeekNumber
							  ,er.[DayOfWeek] as RecurringDayOfWeek
							,ec.[Id] as CategoryId
							,ec.[Name] as CategoryName
							,ec.[Order] as CategoryOrder
							,ec.[IconId] as CategoryIconId
						  FROM [EventDetails] ed  with(nolock)
						  LEFT JOIN [dbo].[Events] entity  with(nolock) ON ed.Id=entity.[DetailId]
						  INNER JOIN [dbo].[Calendars] c with(nolock) ON c.Id=ed.[CalendarId]
						  LEFT JOIN [dbo].[EventCategories] ec with(nolock) ON ec.Id=ed.CategoryId
						  LEFT JOIN [dbo].[EventRecurring] er with(nolock) ON er.Id=ed.[RecurringId]
						  {0}";


            var condition = new List<string>();
            using var conn = GetConnection();
            var p = new DynamicParameters();
            p.Add("@id", eventId);
            condition.Add("(ed.Id=@id)");

            var sw = SqlHelper.GetWhere(condition, " AND ");
            var effectiveSql = string.Format(CultureInfo.InvariantCulture, sql, sw);
            return conn.Query<EventInternal>(effectiveSql, p, commandType: Std.CommandType.Text).Select(Map)
                .FirstOrDefault();
        }

        /// <summary>
        /// Links a document to an event at most once. A repeated call inserts nothing. The
        /// HasMaterials flag is not changed here; UpdateHasMaterial sets it separately.
        /// </summary>
        public void AddMaterial(long documentId, long eventId, ISessionContext sessionContext = null)
        {
            const string sql = @"INSERT INTO [dbo].[EventMaterials]
						   ([EventId]
						   ,[DocumentId])
					 SELECT 
						   @EventId
						   ,@DocumentId
						   WHERE not EXISTS(SELECT top 1 1 FROM [dbo].[EventMaterials] with(nolock)  WHERE [EventId]=@EventId
								  AND [DocumentId]=@DocumentId)";

            using var conn = GetConnection();
            conn.Execute(sql, new { documentId, eventId }, commandType: Std.CommandType.Text);
        }

        /// <summary>
        /// Deletes the link and reports whether the event still has any material, not whether a row
        /// was removed. Example: with documents 5 and 6 attached, deleting 5 returns true, and
        /// deleting 6 afterwards returns false.
        /// </summary>
        public bool DeleteMaterial(long documentId, long eventId)
        {
            const string sql = @"DELETE FROM [dbo].[EventMaterials] WHERE [EventId]=@EventId
						   AND [DocumentId]=@DocumentId;
						SELECT top 1 Id FROM [dbo].[EventMaterials] with(nolock) WHERE [EventId]=@EventId;";


            using var conn = GetConnection();
            var exist = conn.ExecuteScalar<long?>(sql, new { documentId, eventId }, commandType: Std.CommandType.Text);
            return exist != null;
        }

        public void UpdateUid(long id, string uid)
        {
            const string sql = @"UPDATE [dbo].[EventDetails]
					   SET [Uid] = @uid
					 WHERE [Id]=@id";
            var p = new { id, uid };
            using var conn = GetConnection();
            conn.Execute(sql, p, commandType: Std.CommandType.Text);
        }

        public void UpdateHasMaterial(long eventId, bool hasMaterial, ISessionContext sessionContext = null)
        {
            const string sql = @"UPDATE [dbo].[EventDetails]
					   SET [HasMaterials] = @hasMaterial
					 WHERE [Id]=@eventId";
            var p = new { hasMaterial, eventId };
            using var conn = GetConnection();
            conn.Execute(sql, p, commandType: Std.CommandType.Text);
        }

        public List<long> GetMaterials(long eventId, ISessionContext sessionContext)
        {
            const string sql = @"SELECT  [DocumentId]  FROM [dbo].[EventMaterials] with(nolock) where [EventId]=@eventId";

            using var conn = GetConnection();
            return conn.Query<long>(sql, new { eventId }, commandType: Std.CommandType.Text).ToList();
        }

        public void RemoveParticipants(long entityId, List<long> ids, EntityTypes entityTypes,ISessionContext sessionContext = null)
        {
            if (!ids.FastAny()) return;
            var sIds = string.Join(",", ids);
            var sql = @$"SELECT TOP 1 1 FROM [dbo].[EventParticipants] ep with(nolock)
								WHERE ep.EventId={entityId} AND 
								(
									(ep.[EntityId] IN ({sIds}) AND ep.[EntityType]={(int)entityTypes}) 
								)";
        }

        /// <summary>
        /// Returns every participant row of one event, of any entity type, including each row's Id.
        /// </summary>
        public List<EventParticipant> GetParticipants(long eventId, ISessionContext sessionContext = null)
        {
            const string sql =
                @"SELECT [Id],[EventId],[EntityId] ,[EntityType],[Visit],[AccessType]  FROM [dbo].[EventParticipants] ep with(nolock)  WHERE ep.[EventId]=@eventId";

            using var conn = GetConnection();
            return conn.Query<EventParticipant>(sql, new { eventId }, commandType: Std.CommandType.Text).ToList();
        }

        /// <summary>
        /// Returns the rows in which one contact takes part in any of the listed events. An empty
        /// id list returns an empty list without a query.
        /// </summary>
        public List<EventParticipant> GetParticipants(List<long> eventIds, long contactId, ISessionContext sessionContext = null)
        {
            if (!eventIds.Any())
                return new List<EventParticipant>(0);
            var sqlBody =
                "SELECT [EventId],[EntityId] ,[EntityType],[Visit],[AccessType] FROM [dbo].[EventParticipants] ep with(nolock) " +
                $" WHERE ep.EventId IN ({string.Join(',', eventIds)}) and [EntityId]=@contactId AND [EntityType]=@type";

            using var conn = GetConnection();
            var p = new { contactId, type = (int)EntityTypes.Contact };

            return conn.Query<EventParticipant>(sqlBody, p, commandType: Std.CommandType.Text).ToList();
        }

        /// <summary>
        /// Returns all contact participation rows for the given contacts across events. Participant
        /// row Ids are not selected here.
        /// </summary>
        public List<EventParticipant> GetParticipants(List<long> contactIds)
        {
            if (!contactIds.Any())
                return new List<EventParticipant>(0);
            var sqlBody =
                $"SELECT [EventId],[EntityId] ,[EntityType],[Visit],[AccessType]" +
                $" FROM [dbo].[EventParticipants] ep with(nolock)" +
                $"  WHERE ep.[EntityId] IN ({string.Join(',', contactIds)}) AND [EntityType]=@type";

            using var conn = GetConnection();
            var p = new { type = (int)EntityTypes.Contact };

            return conn.Query<EventParticipant>(sqlBody, p, commandType: Std.CommandType.Text).ToList();
        }

        /// <summary>
        /// Moves a detail to another calendar. Only EventDetails changes; the CalendarId stored on
        /// its Events rows stays as it was.
        /// </summary>
        public void ChangeCalendar(long calendarId, long eventId)
        {
            const string sql = @"UPDATE [dbo].[EventDetails]  SET [CalendarId] = @calendarId WHERE [Id]=@Id";
            var p = new { id = eventId, calendarId };
            using var conn = GetConnection();
            conn.Execute(sql, p, commandType: Std.CommandType.Text);
        }


        /// <summary>
        /// Changes both the calendar and the owner of a detail in one statement. The Events rows
        /// are left untouched here as well.
        /// </summary>
        public void ChangeOwner(long calendarId, long eventId, long ownerId)
        {
            const string sql = @"UPDATE [dbo].[EventDetails]  SET [CalendarId] = @calendarId,[OwnerId] = @ownerId WHERE [Id]=@Id";
            var p = new { id = eventId, calendarId, ownerId };
            using var conn = GetConnection();
            conn.Execute(sql, p, commandType: Std.CommandType.Text);
        }

        /// <summary>
        /// Loads one participant row by its own Id, or null when none exists.
        /// </summary>
        public EventParticipant GetParticipant(long id, ISessionContext sessionContext = null)
        {
            const string sql =
                @"SELECT [Id],[EventId],[EntityId] ,[EntityType],[Visit],[AccessType]  FROM [dbo].[EventParticipants] ep with(nolock)  WHERE ep.[Id]=@id";

            using var conn = GetConnection();
            return conn.Query<EventParticipant>(sql, new { id }, commandType: Std.CommandType.Text).FirstOrDefault();
        }

        /// <summary>
        /// Every contact participation recorded under id is moved to newId, across all events.
        /// EventAttending rows are not touched. The statement returns no rows, so the buffered
        /// Query result is discarded.
        /// </summary>
        public void UpdateParticipantContacts(long id, long newId)
        {
            var sql =
                $"UPDATE [dbo].[EventParticipants] SET [EntityId] = @newId WHERE [EntityId] = @id AND [EntityType] = {(int)EntityTypes.Contact}";
            using var conn = GetConnection();
            conn.Query(sql, new { newId, id }, buffered: true, commandType: Std.CommandType.Text);
        }
    }
}
