/*
 * Reads and writes calendar events in PostgreSQL through Dapper. It covers event detail rows
 * joined to their calendar, category and recurrence, plus participants, per-user customizations,
 * attached materials and the tombstone log of deleted events. List reads build their filter from
 * an EventDataRequest through FillCondition and its two helpers, then turn each flat EventInternal
 * row into an EventDetail (or an Event wrapper) with MapDetails. Save writes the recurrence
 * through the injected recurring repository before the event row. For a new event it first takes a
 * transaction-scoped advisory lock on owner, Uid and RecurrenceDt, so a matching existing row is
 * updated instead of a second one being inserted. Most methods take an optional session context,
 * which is passed straight to GetConnection.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using System.Text;

namespace Storage.Dal.Postgre.Impl.Events;

/// <summary>
///   <para>Реализует доступ к БД события</para>
/// </summary>
public sealed class EventRepository : RepositoryBase, IEventRepository
{
  /// <summary>
  /// Shared participant column list. It ends with a space, so the participant readers append their
  /// WHERE clause directly to it.
  /// </summary>
  private const string SelectParticipant = @"SELECT ep.""Id"",ep.""EventId"",ep.""EntityId"",ep.""EntityType"",ep.""Visit"",ep.""AccessType"",ep.""NotifyStatus"",ep.""NotifyStatusTimestamp"" FROM public.""EventParticipants"" ep ";

  /// <summary>
  /// Full event projection used by the detail readers. The LEFT JOINs keep events that have no
  /// calendar, category or recurrence, with nulls in those columns, and the aliases match
  /// EventInternal property names for Dapper. The constant has no trailing space, so it is used
  /// as-is only when a request produces no filter. Otherwise Get and GetEvents use a copy of the
  /// same text that ends with a space before the appended WHERE clause.
  /// </summary>
  private const string GetEventDetails = @"SELECT ed.""LastModificationDate"",ed.""Timestamp"",ed.""Id"",ed.""OwnerId"",ed.""ParentId"",ed.""CalendarId"",ed.""CategoryId"",ed.""RecurringId""," +
                                         @"ed.""Type"",ed.""Name"",ed.""ExternalId"",ed.""Description"",ed.""DurationInSeconds"",ed.""Place"",ed.""Address"",ed.""GeoId""," +
                                         @"ed.""IsPrivate"",ed.""HasMaterials"",ed.""HasParticipant"",ed.""Status"",ed.""CancelledAt"",ed.""Uid"",ed.""IsAllDay"",ed.""TimeZoneId""," +
                                         @"ed.""EndTimeZoneId"",ed.""Sequence"",ed.""OrganizerId"",ed.""SourceType"",ed.""IsFree"",ed.""RecurrenceDt"",ed.""StartDate"",ed.""OriginalId""," +
                                         @"ed.""AccessType"",ed.""CreatorId"", ed.""NotificationsPresence"",ed.""ResponseTimestamp"",ed.""ResponseSendStatus"",ed.""ResponseSendStatusTimestamp""," +
                                         @"c.""TimeZoneId"" as ""CalendarTimeZoneId"",ec.""Name"" as CategoryName,ec.""Order"" as CategoryOrder,ec.""IconId"" as CategoryIconId," +
                                         @"er.""EndDate"",er.""Interval"" as RecurringInterval,er.""Hours"",er.""Minutes"",er.""Seconds""," +
                                         @"er.""DayNumber"" as RecurringDayNumber,er.""MonthNumber"" as RecurringMonthNumber,er.""WeekNumber"" as RecurringWeekNumber," +
                                         @"er.""DayOfWeek"" as RecurringDayOfWeek,er.""Count"" FROM public.""EventDetails"" ed " +
                                         @"LEFT JOIN public.""Calendars"" c ON c.""Id""=ed.""CalendarId"" " +
                                         @"LEFT JOIN public.""EventCategories"" ec ON ec.""Id""=ed.""CategoryId"" " +
                                         @"LEFT JOIN public.""EventRecurring"" er ON er.""Id""=ed.""RecurringId""";

  /// <summary>
  /// Used by Save to store the recurrence row first, so that its generated Id can be written into
  /// the event's RecurringId column.
  /// </summary>
  private readonly IEventRecurringRepository _eventRecurringRepository;

  /// <summary>
  /// The base class receives the connection provider together with the StorageServerConnection name
  /// from ConstsRepositories.
  /// </summary>
  public EventRepository(IConnectionProvider connectionProvider, IEventRecurringRepository eventRecurringRepository)
    : base(connectionProvider, ConstsRepositories.StorageServerConnection)
  {
    _eventRecurringRepository = eventRecurringRepository;
  }

  /// <summary>Возможность изменения для события</summary>
  /// <exception cref="ArgumentNullException"></exception>
  public DateTime? GetLastModificationDateForShare(long eventId, ITransactionalSessionContext transaction)
  {
    // A transaction context is required because a FOR SHARE row lock lasts only until its
    // transaction ends. Run inside the caller's transaction, the event row stays share-locked, and
    // concurrent writers block until the caller commits or rolls back.
    ArgumentNullException.ThrowIfNull(transaction);

    using IDbConnection connection = GetConnection(transaction);
    // Returns the event's modification timestamp, or null when no event has this Id.
    return connection.QuerySingleOrDefault<DateTime?>("SELECT \"LastModificationDate\" FROM public.\"EventDetails\" WHERE \"Id\" = @eventId FOR SHARE", new { eventId });
  }

  /// <summary>
  ///   <para>Существует событие или нет</para>
  /// </summary>
  public bool IsExists(string externalId)
  {
    // A null or empty external Id counts as not existing, and the database is not queried.
    if (string.IsNullOrEmpty(externalId)) {
      return false;
    }

    using IDbConnection connection = GetConnection();

    var q = new DynamicParameters();
    q.Add(":externalId", externalId);

    IDbConnection cmd = connection;
    string sqlQuery = """
                      SELECT ed."Id"
                        FROM "EventDetails" ed
                        WHERE ed."ExternalId"=:ExternalId LIMIT 1
                      """;
    // The query is limited to one row, so the sequence holds zero or one Id, and Any turns that
    // into the existence flag.
    var types = cmd.Query<long>(sqlQuery, q, commandType: CommandType.Text);
    return types.Any();
  }

  /// <summary>
  ///   <para>Получить события по ид</para>
  /// </summary>
  [Obsolete]
  public EventDetail GetByExternalId(string externalId, long ownerId, ISessionContext sessionContext = null)
  {
    // A null or empty external Id returns null without touching the database.
    if (string.IsNullOrEmpty(externalId)) {
      return null;
    }

    using IDbConnection connection = GetConnection(sessionContext);

    // Matches the external Id only within one owner. LIMIT 1 together with FirstOrDefault returns
    // a single row, and without ORDER BY it is unspecified which row wins if several share both
    // values.
    EventInternal ev = connection.Query<EventInternal>(@"SELECT ed.""LastModificationDate"",ed.""Timestamp"",ed.""Id"",ed.""OwnerId"",ed.""ParentId"",ed.""CalendarId"",ed.""CategoryId"",ed.""RecurringId""," +
                                                       @"ed.""Type"",ed.""Name"",ed.""ExternalId"",ed.""Description"",ed.""DurationInSeconds"",ed.""Place"",ed.""Address"",ed.""GeoId""," +
                                                       @"ed.""IsPrivate"",ed.""HasMaterials"",ed.""HasParticipant"",ed.""Status"",ed.""CancelledAt"",ed.""Uid"",ed.""IsAllDay"",ed.""TimeZoneId""," +
                                                       @"ed.""EndTimeZoneId"",ed.""Sequence"",ed.""OrganizerId"",ed.""SourceType"",ed.""IsFree"",ed.""RecurrenceDt"",ed.""StartDate"",ed.""OriginalId""," +
                                                       @"ed.""AccessType"",ed.""CreatorId"", ed.""NotificationsPresence"",ed.""ResponseTimestamp"",ed.""ResponseSendStatus"",ed.""ResponseSendStatusTimestamp""," +
                                                       @"c.""TimeZoneId"" as ""CalendarTimeZoneId"",ec.""Name"" as CategoryName,ec.""Order"" as CategoryOrder,ec.""IconId"" as CategoryIconId," +
                                                       @"er.""EndDate"",er.""Interval"" as RecurringInterval,er.""Hours"",er.""Minutes"",er.""Seconds""," +
                                                       @"er.""DayNumber"" as RecurringDayNumber,er.""MonthNumber"" as RecurringMonthNumber,er.""WeekNumber"" as RecurringWeekNumber," +
                                                       @"er.""DayOfWeek"" as RecurringDayOfWeek,er.""Count"" FROM public.""EventDetails"" ed " +
                                                       @"LEFT JOIN public.""Calendars"" c ON c.""Id""=ed.""CalendarId"" " +
                                                       @"LEFT JOIN public.""EventCategories"" ec ON ec.""Id""=ed.""CategoryId"" " +
                                                       @"LEFT JOIN public.""EventRecurring"" er ON er.""Id""=ed.""RecurringId"" " +
                                                       @"where ed.""ExternalId""=:externalId and ed.""OwnerId""=:ownerId limit 1", new { externalId, ownerId },
                      commandType: CommandType.Text).FirstOrDefault();

    // A missing row maps to null; otherwise the joined columns go through MapDetails like every
    // other detail read.
    return ev == null ? null : MapDetails(ev);
  }

  /// <summary>
  /// Returns events of one owner, calendar and source type whose time span overlaps the window from
  /// startUtc to endUtc; the source enum is compared as its int value.
  /// </summary>
  public IReadOnlyCollection<EventDetail> GetBySourceAndWindow(long ownerId, long calendarId, EventSourceType source, DateTime startUtc, DateTime endUtc, ISessionContext sessionContext = null)
  {
    using IDbConnection connection = GetConnection(sessionContext);

    // Overlap test: the event must start no later than endUtc and must end no earlier than
    // startUtc, where end is StartDate plus the duration. NULLIF and COALESCE turn a zero or null
    // duration into one second, so instant events still have a span. Example: start 10:00:00 with
    // duration 0 ends at 10:00:01, so a window starting at 10:00:01 includes it and one starting
    // at 10:00:02 does not.
    return connection.Query<EventInternal>(@"SELECT ed.""LastModificationDate"",ed.""Timestamp"",ed.""Id"",ed.""OwnerId"",ed.""ParentId"",ed.""CalendarId"",ed.""CategoryId"",ed.""RecurringId""," +
                                            @"ed.""Type"",ed.""Name"",ed.""ExternalId"",ed.""Description"",ed.""DurationInSeconds"",ed.""Place"",ed.""Address"",ed.""GeoId""," +
                                            @"ed.""IsPrivate"",ed.""HasMaterials"",ed.""HasParticipant"",ed.""Status"",ed.""CancelledAt"",ed.""Uid"",ed.""IsAllDay"",ed.""TimeZoneId""," +
                                            @"ed.""EndTimeZoneId"",ed.""Sequence"",ed.""OrganizerId"",ed.""SourceType"",ed.""IsFree"",ed.""RecurrenceDt"",ed.""StartDate"",ed.""OriginalId""," +
                                            @"ed.""AccessType"",ed.""CreatorId"", ed.""NotificationsPresence"",ed.""ResponseTimestamp"",ed.""ResponseSendStatus"",ed.""ResponseSendStatusTimestamp""," +
                                            @"c.""TimeZoneId"" as ""CalendarTimeZoneId"",ec.""Name"" as CategoryName,ec.""Order"" as CategoryOrder,ec.""IconId"" as CategoryIconId," +
                                            @"er.""EndDate"",er.""Interval"" as RecurringInterval,er.""Hours"",er.""Minutes"",er.""Seconds""," +
                                            @"er.""DayNumber"" as RecurringDayNumber,er.""MonthNumber"" as RecurringMonthNumber,er.""WeekNumber"" as RecurringWeekNumber," +
                                            @"er.""DayOfWeek"" as RecurringDayOfWeek,er.""Count"" FROM public.""EventDetails"" ed " +
                                            @"LEFT JOIN public.""Calendars"" c ON c.""Id""=ed.""CalendarId"" " +
                                            @"LEFT JOIN public.""EventCategories"" ec ON ec.""Id""=ed.""CategoryId"" " +
                                            @"LEFT JOIN public.""EventRecurring"" er ON er.""Id""=ed.""RecurringId"" " +
                                            @"where ed.""OwnerId""=:ownerId and ed.""CalendarId""=:calendarId and ed.""SourceType""=:sourceType " +
                                            @"and ed.""StartDate"" <= :endUtc " +
                                            @"and (ed.""StartDate"" + (COALESCE(NULLIF(ed.""DurationInSeconds"", 0), 1) * interval '1 second')) >= :startUtc",
      new { ownerId, calendarId, sourceType = (int)source, startUtc, endUtc }, commandType: CommandType.Text).ToList().Select(MapDetails).ToList();
  }

  /// <summary>
  /// Looks up an event Id by Uid within one owner. It returns 0 both for an empty uid and when
  /// nothing matches, because QuerySingleOrDefault yields default(long), so 0 is the "not found"
  /// value for callers.
  /// </summary>
  public long Get(string uid, long ownerId, ISessionContext sessionContext = null)
  {
    if (string.IsNullOrEmpty(uid)) {
      return 0;
    }

    using IDbConnection connection = GetConnection(sessionContext);

    return connection.QuerySingleOrDefault<long>(@"SELECT ed.""Id"" "
                                                 + @"FROM ""EventDetails"" ed "
                                                 + @"WHERE ed.""Uid""=:uid AND ed.""OwnerId"" = :ownerId LIMIT 1", new { uid, ownerId });
  }

  /// <summary>
  /// Returns filtered events wrapped as Event objects. As a side effect it normalizes the start of
  /// all-day events and writes those corrections back to the database.
  /// </summary>
  public List<Event> Get(EventDataRequest request, ISessionContext sessionContext = null)
  {
    ArgumentNullException.ThrowIfNull(request);

    // The capacity of 5 is only an initial size; FillCondition may add more fragments.
    List<string> condition = new List<string>(5);
    DynamicParameters q = new DynamicParameters();

    // FillCondition appends SQL fragments to condition and their named values to q. The two must
    // stay in step, because each fragment refers to parameters by name.
    FillCondition(request, condition, q);

    // The joined text is appended right after the joins as the whole filter clause. An empty
    // result means the request set no filters, and the unfiltered constant is used.
    string where = SqlHelper.GetWhere(condition, " AND ");
    var select = string.IsNullOrEmpty(where) ? GetEventDetails : @"SELECT ed.""LastModificationDate"",ed.""Timestamp"",ed.""Id"",ed.""OwnerId"",ed.""ParentId"",ed.""CalendarId"",ed.""CategoryId"",ed.""RecurringId""," +
                                                                   @"ed.""Type"",ed.""Name"",ed.""ExternalId"",ed.""Description"",ed.""DurationInSeconds"",ed.""Place"",ed.""Address"",ed.""GeoId""," +
                                                                   @"ed.""IsPrivate"",ed.""HasMaterials"",ed.""HasParticipant"",ed.""Status"",ed.""CancelledAt"",ed.""Uid"",ed.""IsAllDay"",ed.""TimeZoneId""," +
                                                                   @"ed.""EndTimeZoneId"",ed.""Sequence"",ed.""OrganizerId"",ed.""SourceType"",ed.""IsFree"",ed.""RecurrenceDt"",ed.""StartDate"",ed.""OriginalId""," +
                                                                   @"ed.""AccessType"",ed.""CreatorId"", ed.""NotificationsPresence"",ed.""ResponseTimestamp"",ed.""ResponseSendStatus"",ed.""ResponseSendStatusTimestamp""," +
                                                                   @"c.""TimeZoneId"" as ""CalendarTimeZoneId"",ec.""Name"" as CategoryName,ec.""Order"" as CategoryOrder,ec.""IconId"" as CategoryIconId," +
                                                                   @"er.""EndDate"",er.""Interval"" as RecurringInterval,er.""Hours"",er.""Minutes"",er.""Seconds""," +
                                                                   @"er.""DayNumber"" as RecurringDayNumber,er.""MonthNumber"" as RecurringMonthNumber,er.""WeekNumber"" as RecurringWeekNumber," +
                                                                   @"er.""DayOfWeek"" as RecurringDayOfWeek,er.""Count"" FROM public.""EventDetails"" ed " +
                                                                   @"LEFT JOIN public.""Calendars"" c ON c.""Id""=ed.""CalendarId"" " +
                                                                   @"LEFT JOIN public.""EventCategories"" ec ON ec.""Id""=ed.""CategoryId"" " +
                                                                   @"LEFT JOIN public.""EventRecurring"" er ON er.""Id""=ed.""RecurringId"" " + where;

    // One connection serves both the read and the write-back updates below.
    using (IDbConnection connection = GetConnection(sessionContext)) {
      List<Event> list = connection.Query<EventInternal>(select, q, commandType: CommandType.Text).Select(Map).ToList();
      List<EventDetail> needUpdate = [];

      foreach (Event item in list) {
        // Rows whose all-day flag is unknown are left untouched.
        if (!item.Details.IsAllDay.HasValue) {
          continue;
        }
        if (item.Details.IsAllDay.Value) {
          // An all-day event is expected to start at midnight. If the stored start has a time
          // part, it is cut to the start of the day, for example 14:30 becomes 00:00 on the same
          // day, and the detail is queued for saving.
          if (item.Details.StartDate.Date < item.Details.StartDate) {
            item.Details.StartDate = item.Details.StartDate.Date;
            needUpdate.Add(item.Details);
          }
        }
      }

      // Each correction is one UPDATE keyed by Id, with Dapper reading StartDate and Id from the
      // detail object. The returned list already holds the truncated values whether or not any
      // update ran.
      if (needUpdate.Count > 0) {
        foreach (EventDetail item in needUpdate) {
          connection.Execute(@"update ""EventDetails"" set ""StartDate""=:StartDate where ""Id""=:Id", item);
        }
      }

      return list;
    }
  }

  /// <summary>
  /// Same filter and all-day normalization as Get, but it returns bare EventDetail objects and
  /// requires the session context argument.
  /// </summary>
  public List<EventDetail> GetEvents(EventDataRequest request, ISessionContext sessionContext)
  {
    ArgumentNullException.ThrowIfNull(request);

    List<string> condition = [];
    DynamicParameters q = new DynamicParameters();

    FillCondition(request, condition, q);

    string where = SqlHelper.GetWhere(condition, " AND ");
    var select = string.IsNullOrEmpty(where) ? GetEventDetails : @"SELECT ed.""LastModificationDate"",ed.""Timestamp"",ed.""Id"",ed.""OwnerId"",ed.""ParentId"",ed.""CalendarId"",ed.""CategoryId"",ed.""RecurringId""," +
                                                                   @"ed.""Type"",ed.""Name"",ed.""ExternalId"",ed.""Description"",ed.""DurationInSeconds"",ed.""Place"",ed.""Address"",ed.""GeoId""," +
                                                                   @"ed.""IsPrivate"",ed.""HasMaterials"",ed.""HasParticipant"",ed.""Status"",ed.""CancelledAt"",ed.""Uid"",ed.""IsAllDay"",ed.""TimeZoneId""," +
                                                                   @"ed.""EndTimeZoneId"",ed.""Sequence"",ed.""OrganizerId"",ed.""SourceType"",ed.""IsFree"",ed.""RecurrenceDt"",ed.""StartDate"",ed.""OriginalId""," +
                                                                   @"ed.""AccessType"",ed.""CreatorId"", ed.""NotificationsPresence"",ed.""ResponseTimestamp"",ed.""ResponseSendStatus"",ed.""ResponseSendStatusTimestamp""," +
                                                                   @"c.""TimeZoneId"" as ""CalendarTimeZoneId"",ec.""Name"" as CategoryName,ec.""Order"" as CategoryOrder,ec.""IconId"" as CategoryIconId," +
                                                                   @"er.""EndDate"",er.""Interval"" as RecurringInterval,er.""Hours"",er.""Minutes"",er.""Seconds""," +
                                                                   @"er.""DayNumber"" as RecurringDayNumber,er.""MonthNumber"" as RecurringMonthNumber,er.""WeekNumber"" as RecurringWeekNumber," +
                                                                   @"er.""DayOfWeek"" as RecurringDayOfWeek,er.""Count"" FROM public.""EventDetails"" ed " +
                                                                   @"LEFT JOIN public.""Calendars"" c ON c.""Id""=ed.""CalendarId"" " +
                                                                   @"LEFT JOIN public.""EventCategories"" ec ON ec.""Id""=ed.""CategoryId"" " +
                                                                   @"LEFT JOIN public.""EventRecurring"" er ON er.""Id""=ed.""RecurringId"" " + where;

    using IDbConnection connection = GetConnection(sessionContext);
    // Rows are mapped straight to details without the Event wrapper.
    List<EventDetail> list = connection.Query<EventInternal>(select, q, commandType: CommandType.Text).Select(MapDetails).ToList();
    List<EventDetail> needUpdate = [];

    // Same rule as in Get: for an all-day event that does not start at midnight, the time part is
    // dropped, and the detail is queued for saving.
    foreach (EventDetail item in list) {
      if (!item.IsAllDay.HasValue) {
        continue;
      }
      if (item.IsAllDay.Value) {
        if (item.StartDate.Date < item.StartDate) {
          item.StartDate = item.StartDate.Date;
          needUpdate.Add(item);
        }
      }
    }

    // Writes each normalized start back by Id on the same connection before returning.
    if (needUpdate.Count > 0) {
      foreach (EventDetail item in needUpdate) {
        connection.Execute(@"update ""EventDetails"" set ""StartDate""=:StartDate where ""Id""=:Id", item);
      }
    }

    return list;
  }

  /// <summary>
  ///   <para>Заполнить условия</para>
  /// </summary>
  private static void FillCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
  {
    // Calendar and event-id filters are collected here and ORed together, so a row matches by
    // being in a listed calendar or by having a listed Id. The group is then ANDed with the date,
    // text and advanced filters.
    List<string> add = [];
    if (request.CalendarIds.FastAny()) {
      // The ids are joined into a comma-separated list that is written into the IN clause text
      // rather than bound as a parameter.
      string calendarIds = string.Join(",", request.CalendarIds);
      add.Add($@"ed.""CalendarId"" IN ({calendarIds})");
      // For a participation check with a known user, GetCondition adds a further OR alternative:
      // events in other calendars where the user's contact is a participant. It adds only when
      // calendar ids were given.
      if (request.IsCheckParticipation && request.User is not null) {
        GetCondition(request, add, p);
      }
    }

    if (request.EventIds.FastAny()) {
      add.Add($@"ed.""Id"" IN ({string.Join(",", request.EventIds)})");
    }

    // The OR group is wrapped in parentheses so that its alternatives do not mix with the
    // AND-joined conditions around it.
    if (add.FastAny()) {
      condition.Add("(" + string.Join(" OR ", add) + ")");
    }

    // With both bounds, an event must start before EndDate and then meet one of four conditions.
    // It is a one-off event starting on or after StartDate, or a linked copy (OriginalId not 0),
    // or it has a recurrence with no end, or its recurrence ends on or after StartDate. A weekly
    // series that began weeks before the window but has no end date is returned, while a one-off
    // event that started before StartDate is not. The fragment uses the er alias, so it depends on
    // the query joining EventRecurring.
    if (request.StartDate.HasValue && request.EndDate.HasValue) {
      p.Add(":StartDate", request.StartDate);
      p.Add(":EndDate", request.EndDate);
      condition.Add($@"((ed.""StartDate"" < :EndDate) AND ((ed.""Type"" = {(int)EventRecurringType.None} and ed.""StartDate"" >= :StartDate) or (ed.""OriginalId"" != 0) or (er.""EndDate"" is null) or (er.""EndDate"" >= :StartDate)))");
    } else if (request.StartDate.HasValue) {
      p.Add(":StartDate", request.StartDate);
      condition.Add(@"(ed.""StartDate"" >= :StartDate)");
    }
    else if (request.EndDate.HasValue) {
      p.Add(":EndDate", request.EndDate);
      condition.Add(@"(ed.""StartDate"" < :EndDate)");
    }
    else if (request.OriginalId != null) {
      p.Add(":OriginalId", request.OriginalId.Value);
      condition.Add(@"(ed.""OriginalId"" = :OriginalId)");
    }

    // Free-text query: a case-insensitive substring match, through ILIKE with the value wrapped in
    // %, against name, description, or the full name of any contact participant. An empty string
    // skips it, but whitespace does not.
    if (!string.IsNullOrEmpty(request.Query)) {
      p.Add(":like", "%" + request.Query + "%");
      condition.Add(@$"(ed.""Name"" ILIKE  :like  OR ed.""Description"" ILIKE :like  OR " +
                    $@"(EXISTS (SELECT ep.""Id"" FROM public.""EventParticipants"" AS ep  " +
                    $@" INNER JOIN public.""Contacts"" AS  cont " +
                    $@" ON cont.""Id""= ep.""EntityId"" AND cont.""FullName"" ILIKE  :like  " +
                    $@" WHERE ep.""EventId""=ed.""Id"" AND ep.""EntityType""={(int)EntityTypes.Contact})))");
    }

    // The advanced filters are added last; each becomes its own AND condition.
    FillAdvancedSearchCondition(request, condition, p);
  }

  /// <summary>
  ///   <para>Наполняет условия сложного поиска</para>
  /// </summary>
  private static void FillAdvancedSearchCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
  {
    // Whitespace-only input is ignored here, unlike the plain Query filter above.
    if (!string.IsNullOrWhiteSpace(request.TextQuery)) {
      p.Add(":textLike", "%" + request.TextQuery + "%");
      condition.Add(@"(ed.""Name"" ILIKE :textLike OR ed.""Description"" ILIKE :textLike)");
    }

    // Participant search has three EXISTS alternatives: the organizer contact's name or email, a
    // contact participant's name or email, or a role participant's name.
    // COALESCE(NULLIF(OriginalId, 0), Id) points a linked copy at its original event. A row with
    // Id 50 and OriginalId 12 is matched against event 12's organizer and participants, while a
    // row with OriginalId 0 uses its own Id. With the organizer LEFT JOIN, an event without an
    // organizer simply fails that alternative.
    if (!string.IsNullOrWhiteSpace(request.ParticipantQuery)) {
      p.Add(":participantLike", "%" + request.ParticipantQuery + "%");
      condition.Add(@$"((EXISTS (" +
                    $@"SELECT 1 FROM public.""EventDetails"" base_event " +
                    $@"LEFT JOIN public.""Contacts"" organizer ON organizer.""Id"" = base_event.""OrganizerId"" " +
                    $@"WHERE base_event.""Id"" = {"COALESCE(NULLIF(ed.\"OriginalId\", 0), ed.\"Id\")"} AND " +
                    $@"(organizer.""FullName"" ILIKE :participantLike OR organizer.""Email"" ILIKE :participantLike))) " +
                    $@"OR (EXISTS (" +
                    $@"SELECT 1 FROM public.""EventParticipants"" ep " +
                    $@"INNER JOIN public.""Contacts"" cont ON cont.""Id"" = ep.""EntityId"" " +
                    $@"WHERE ep.""EventId"" = {"COALESCE(NULLIF(ed.\"OriginalId\", 0), ed.\"Id\")"} " +
                    $@"AND ep.""EntityType"" = {(int)EntityTypes.Contact} " +
                    $@"AND (cont.""FullName"" ILIKE :participantLike OR cont.""Email"" ILIKE :participantLike))) " +
                    $@"OR (EXISTS (" +
                    $@"SELECT 1 FROM public.""EventParticipants"" ep " +
                    $@"INNER JOIN public.""Roles"" participant_role ON participant_role.""Id"" = ep.""EntityId"" " +
                    $@"WHERE ep.""EventId"" = {"COALESCE(NULLIF(ed.\"OriginalId\", 0), ed.\"Id\")"} " +
                    $@"AND ep.""EntityType"" = {(int)EntityTypes.Role} " +
                    $@"AND participant_role.""Name"" ILIKE :participantLike)))");
    }

    // Location text may appear in Place, Address or Description.
    if (!string.IsNullOrWhiteSpace(request.LocationQuery)) {
      p.Add(":locationLike", "%" + request.LocationQuery + "%");
      condition.Add(@"(ed.""Place"" ILIKE :locationLike OR ed.""Address"" ILIKE :locationLike OR ed.""Description"" ILIKE :locationLike)");
    }

    // Each column is wrapped in COALESCE to an empty string because NOT ILIKE on NULL gives NULL,
    // which would drop the row. Example: with Name 'Standup', Place null and exclude text 'room',
    // every test is true and the row is kept.
    if (!string.IsNullOrWhiteSpace(request.ExcludeText)) {
      p.Add(":excludeLike", "%" + request.ExcludeText + "%");
      condition.Add(@"(COALESCE(ed.""Name"", '') NOT ILIKE :excludeLike AND COALESCE(ed.""Description"", '') NOT ILIKE :excludeLike AND COALESCE(ed.""Place"", '') NOT ILIKE :excludeLike AND COALESCE(ed.""Address"", '') NOT ILIKE :excludeLike)");
    }
  }

  /// <summary>
  ///   <para>Условия выборки</para>
  /// </summary>
  private static void GetCondition(EventDataRequest request, List<string> condition, DynamicParameters p)
  {
    // The caller checks that User is not null before calling. The contact Id is bound for the
    // participant lookup below.
    var u = request.User;
    p.Add(":userId", u.Id);
    p.Add(":contactId", u.ContactId);

    List<string> cond = [];

    // This prefix stays empty unless the request lists the user's own calendars. When it does,
    // those calendars are excluded, so this alternative adds only events from other calendars; the
    // fragment ends with AND to join the rest.
    var clId = "";

    // пользователь получает только те события где он участник из "чужих" календарей
    if (request.AvailableCalendarIds.FastAny()) {
      string ownCalendarIds = string.Join(",", request.AvailableCalendarIds);
      clId = $@"ed.""CalendarId"" NOT IN ({ownCalendarIds}) AND ";
    }

    // An event qualifies only if it is flagged as having participants and has a participant row
    // whose entity is the user's contact, with the entity type set to Contact.
    cond.Add($@"({clId} ed.""HasParticipant""=True AND
					 EXISTS (
            SELECT ""Id"" FROM public.""EventParticipants"" AS ep " +
            $@" WHERE ep.""EventId""=ed.""Id"" AND  (ep.""EntityId""=:contactId AND ep.""EntityType""={(int)EntityTypes.Contact}) ))");

    // The alternatives are wrapped in parentheses before being appended to the caller's OR group.
    condition.Add($"({string.Join(" OR ", cond)})");
  }

  /// <summary>
  ///   <para>Возвращает события только для повторяющихся событий</para>
  /// </summary>
  public List<EventDetail> GetRecurring(EventDataRequest request)
  {
    // Recurring-only read: the INNER JOINs from EventRecurring to EventDetails and Calendars drop
    // events that have no recurrence row or no existing calendar, while the category stays
    // optional.
    ArgumentNullException.ThrowIfNull(request);

    List<string> condition = new List<string>();
    using IDbConnection connection = GetConnection();
    DynamicParameters q = new DynamicParameters();

    FillCondition(request, condition, q);

    string where = SqlHelper.GetWhere(condition, " AND ");

    // The built filter is inserted at the {0} placeholder. StartDate and EndDate here come from
    // the recurrence row, not the event row, and the event Id is selected a second time as
    // DetailId. The er and ed aliases match the ones FillCondition's fragments use.
    string select = string.Format(CultureInfo.InvariantCulture,
                                  @"SELECT ed.""Timestamp"",c.""TimeZoneId"" as ""CalendarTimeZoneId"" "
      + @",ed.""TimeZoneId"",ed.""EndTimeZoneId"",ed.""IsAllDay"",ed.""LastModificationDate"",ed.""Uid"" ,ed.""Id"" "
      + @",ed.""OwnerId"",er.""StartDate"",er.""EndDate"",ed.""Id"" as ""DetailId"" "
      + @",ed.""CalendarId"" "
      + @",ed.""Type"" "
      + @",ed.""HasParticipant"" "
      + @",ed.""IsFree"" "
      + @",ed.""DurationInSeconds"" "
      + @",ed.""Description"" "
      + @",ed.""Address"" "
      + @",ed.""GeoId""  "
      + @",ed.""Name""  "
      + @",ed.""IsPrivate"" "
      + @",ed.""Status"" "
      + @",ed.""CancelledAt"" "
      + @",ed.""HasMaterials"" "
      + @",ed.""ExternalId"""
      + @", ed.""Sequence"""
      + @",er.""Id"" as RecurringId "
      + @",er.""Interval"" as RecurringInterval "
      + @",er.""Hours"" as Hours"
      + @",er.""Minutes"" as Minutes "
      + @",er.""Seconds"" as Seconds "
      + @",er.""DayNumber"" as RecurringDayNumber "
      + @",er.""MonthNumber"" as RecurringMonthNumber "
      + @",er.""WeekNumber"" as RecurringWeekNumber  "
      + @",er.""DayOfWeek"" as RecurringDayOfWeek "
      + @",er.""Count"""
      + @",ec.""Id"" as CategoryId "
      + @",ec.""Name"" as CategoryName "
      + @",ec.""Order"" as CategoryOrder "
      + @",ec.""IconId"" as CategoryIconId"
      + @", ed.""OrganizerId"""
      + @", ed.""RecurrenceDt""  FROM public.""EventRecurring"" er "
      + @"  INNER JOIN ""EventDetails"" ed "
      + @"  ON ed.""RecurringId""=er.""Id"""
      + @" INNER JOIN public.""Calendars"" c "
      + @"  ON c.""Id""=ed.""CalendarId"""
      + @" LEFT JOIN public.""EventCategories"" ec "
      + @"  ON ec.""Id""=ed.""CategoryId"" {0}", where);

    // It always uses a connection without a session context and maps rows through MapDetails,
    // which attaches a Recurring object only when Type is not None.
    return connection.Query<EventInternal>(select, q, commandType: CommandType.Text).Select(MapDetails).ToList();
  }

  /// <summary>
  /// Wraps the mapped details in an Event. The row's DetailId becomes Id and the detail Id becomes
  /// SingleId, and status, modification date and Date are copied alongside.
  /// </summary>
  private static Event Map(EventInternal x)
  {
    EventDetail details = MapDetails(x);

    return new Event {
      Id = x.DetailId, Status = x.Status, LastModificationDate = x.LastModificationDate, Date = x.Date, Details = details, SingleId = x.Id
    };
  }

  /// <summary>
  /// Turns one flat row into an EventDetail with nested objects; it is shared by every detail
  /// reader in this class.
  /// </summary>
  private static EventDetail MapDetails(EventInternal x)
  {
    EventCategory category = null;
    // A category object is built only when the row has a CategoryId; otherwise Category stays
    // null.
    if (x.CategoryId != null) {
      category = new EventCategory { Id = x.CategoryId.Value, Name = x.CategoryName, Order = x.CategoryOrder, IconId = x.CategoryIconId };
    }

    var res = new EventDetail {
      CalendarTimeZoneId = x.CalendarTimeZoneId,
      Id = x.Id,
      Description = x.Description,
      Name = x.Name,
      Type = x.Type,
      Address = x.Address,
      Place = x.Place,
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

    // The recurrence is attached only if the row has a RecurringId and its Type is not None, so a
    // one-off event with a leftover RecurringId gets no Recurring object. Its StartDate is
    // whatever StartDate column the query selected, which in GetRecurring is the recurrence's own.
    if (x.RecurringId != null && x.Type != EventRecurringType.None) {
      res.Recurring = new EventRecurring {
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

  /// <summary>
  ///   <para>Сохранить событие</para>
  /// </summary>
  public EventDetail Save(EventDetail data, ISessionContext sessionContext = null)
  {
    // Both the detail and its Uid are required; the Uid is part of the key that identifies a new
    // event below.
    ArgumentNullException.ThrowIfNull(data);
    ArgumentNullException.ThrowIfNull(data.Uid);

    // For a new event (Id 0), a one-off type discards the recurrence, while a recurring type
    // clears the recurrence Id before it is saved.
    if (data.Recurring != null) {
      if (data.Id == 0) {
        if (data.Type == EventRecurringType.None) {
          data.Recurring = null;
        }
        else {
          data.Recurring.Id = 0;
        }
      }

      // Checked again because the branch above may have discarded the recurrence. The saved
      // recurrence's Id is copied into RecurringId so the event row points at it.
      if (data.Recurring != null) {
        data.Recurring = _eventRecurringRepository.Save(data.Recurring, default, sessionContext);
        data.RecurringId = data.Recurring.Id;
      }
    }

    // The participant flag is always derived from whether the Participants collection has items,
    // whatever value the caller set.
    data.HasParticipant = data.Participants.FastAny();

    // Both timestamps are filled only when unset. The SQL below writes LastModificationDate from
    // the database clock, so this value only fills the returned object until it is re-read.
    data.Timestamp ??= DateTime.UtcNow;
    data.LastModificationDate ??= DateTime.UtcNow;

    // Parameter object for all statements below. A missing category is stored as 0, and enums are
    // sent as their int values.
    var q = new {
      data.Id,
      data.Name,
      data.IsAllDay,
      CategoryId = data.Category?.Id ?? 0,
      data.RecurringId,
      data.Address,
      data.ExternalId,
      data.Description,
      data.DurationInSeconds,
      data.Place,
      data.IsFree,
      HasMaterials = data.HasMaterials,
      Type = (int)data.Type,
      data.GeoId,
      data.CalendarId,
      data.IsPrivate,
      data.OwnerId,
      ParentId = data.ParentId,
      data.HasParticipant,
      Status = (int)data.Status,
      data.CancelledAt,
      data.Uid,
      data.TimeZoneId,
      data.EndTimeZoneId,
      data.Sequence,
      data.OrganizerId,
      SourceType = (int)data.SourceType,
      data.RecurrenceDt,
      data.StartDate,
      data.OriginalId,
      data.AccessType,
      data.CreatorId,
      data.Timestamp,
    };

    // New-event path: an upsert keyed on owner, Uid and RecurrenceDt. A null RecurrenceDt needs IS
    // NULL, because comparing with = NULL never matches in SQL.
    if (data.Id == 0) {
      var where = new List<string>();
      where.Add(@"t.""OwnerId""=:OwnerId");
      where.Add(@"t.""Uid""=:Uid");

      if (data.RecurrenceDt == null) {
        where.Add(@"t.""RecurrenceDt"" IS NULL");
      }
      else {
        where.Add(@"t.""RecurrenceDt""=:RecurrenceDt");
      }

      // The UPDATE refreshes every editable column and sets LastModificationDate to UTC now.
      // COALESCE keeps an existing Timestamp and uses the parameter only if the stored one is
      // null. RETURNING yields the Id when a row matched.
      var sqlQuery = @"UPDATE public.""EventDetails"" t SET ""CalendarId""=:CalendarId,""RecurringId""=:RecurringId,""Type""=:Type,""Name""=:Name,""ExternalId""=:ExternalId,""Description""=:Description,""DurationInSeconds""=:DurationInSeconds,""Place""=:Place,""Address""=:Address,""GeoId""=:GeoId,""IsPrivate""=:IsPrivate,""HasMaterials""=:HasMaterials,""HasParticipant""=:HasParticipant,""Status""=:Status,""CancelledAt""=:CancelledAt,""IsAllDay""=:IsAllDay,""TimeZoneId""=:TimeZoneId,""EndTimeZoneId""=:EndTimeZoneId,""LastModificationDate""=timezone('utc', now()),""Timestamp""=COALESCE(t.""Timestamp"", :Timestamp),""Sequence""=:Sequence,""OrganizerId""=:OrganizerId,""SourceType""=:SourceType,""IsFree""=:IsFree,""RecurrenceDt""=:RecurrenceDt,""StartDate""=:StartDate,""OriginalId""=:OriginalId,""AccessType""=:AccessType,""CategoryId""=:CategoryId,""CreatorId""=:CreatorId " +
                       $" {SqlHelper.GetWhere(where, " AND ")}" +
                       $" RETURNING t.\"Id\";";

      using IDbConnection cn = GetConnection(sessionContext);
      using IDbTransaction trs = cn.BeginTransaction();
      // Takes a transaction-scoped advisory lock whose 64-bit key is the first 16 hex digits of an
      // md5 over owner, Uid and RecurrenceDt. For owner 7, Uid "abc" and no RecurrenceDt, the
      // hashed text is "7:abc:". Concurrent saves of the same key wait here, so two callers cannot
      // both miss the UPDATE and both insert. The lock is released when the transaction ends.
      cn.Execute("""
    SELECT pg_advisory_xact_lock(
        (
            ('x' || substr(
                md5(:OwnerId::text || ':' || COALESCE(:Uid, '') || ':' || COALESCE(:RecurrenceDt::text, '')),
                1, 16                     
            ))::bit(64)
        )::bigint
    );
""", q);

      // Null means no row matched the key, and the INSERT runs instead.
      long? id = cn.QueryFirstOrDefault<long?>(sqlQuery, q);
      // The INSERT sets LastModificationDate from the database clock and returns the new Id, which
      // is written back into the caller's object.
      data.Id = id ?? cn.ExecuteScalar<long>("INSERT INTO public.\"EventDetails\" (\"OwnerId\",\"ParentId\",\"CalendarId\",\"CategoryId\",\"RecurringId\",\"Type\",\"Name\",\"ExternalId\",\"Description\",\"DurationInSeconds\",\"Place\",\"Address\",\"GeoId\",\"IsPrivate\",\"HasMaterials\",\"HasParticipant\",\"Status\",\"CancelledAt\",\"Uid\",\"IsAllDay\",\"TimeZoneId\",\"EndTimeZoneId\",\"LastModificationDate\",\"Timestamp\",\"Sequence\",\"OrganizerId\",\"SourceType\",\"IsFree\",\"RecurrenceDt\",\"StartDate\",\"OriginalId\",\"AccessType\",\"CreatorId\") VALUES (:OwnerId,:ParentId,:CalendarId,:CategoryId,:RecurringId,:Type,:Name,:ExternalId,:Description,:DurationInSeconds,:Place,:Address,:GeoId,:IsPrivate,:HasMaterials,:HasParticipant,:Status,:CancelledAt,:Uid,:IsAllDay,:TimeZoneId,:EndTimeZoneId,timezone('utc', now()),:Timestamp,:Sequence,:OrganizerId,:SourceType,:IsFree,:RecurrenceDt,:StartDate,:OriginalId,:AccessType,:CreatorId) RETURNING \"Id\";", q);
      // Commit makes the upsert visible and releases the advisory lock.
      trs.Commit();
    }
    else {
      // Existing-event path: one batch of two statements. The first updates the row itself but
      // leaves owner, Uid, parent, source type, RecurrenceDt, OriginalId, creator and Timestamp
      // unchanged.
      var sb = new StringBuilder();
      sb.Append(
        @"UPDATE public.""EventDetails"" SET ""CalendarId""=:CalendarId,""RecurringId""=:RecurringId,""Type""=:Type,""Name""=:Name,""ExternalId""=:ExternalId,""Description""=:Description,""DurationInSeconds""=:DurationInSeconds,""Place""=:Place,""Address""=:Address,""GeoId""=:GeoId,""IsPrivate""=:IsPrivate,""HasMaterials""=:HasMaterials,""HasParticipant""=:HasParticipant,""Status""=:Status,""CancelledAt""=:CancelledAt,""IsAllDay""=:IsAllDay,""TimeZoneId""=:TimeZoneId,""EndTimeZoneId""=:EndTimeZoneId,""LastModificationDate""=timezone('utc', now()),""Sequence""=:Sequence,""OrganizerId""=:OrganizerId,""IsFree""=:IsFree,""StartDate""=:StartDate,""AccessType""=:AccessType,""CategoryId""=:categoryId ");
      sb.Append(" WHERE \"Id\"=:Id;");

      // The second statement copies name, start, type, duration, all-day flag, status,
      // cancellation and sequence to every row whose OriginalId is this event, so linked copies
      // follow the original.
      sb.Append(
        @"update public.""EventDetails"" set ""Name""=:Name,""StartDate""=:StartDate,""Type""=:Type,""DurationInSeconds""=:DurationInSeconds,""IsAllDay""=:IsAllDay,""Status""=:Status,""CancelledAt""=:CancelledAt,""LastModificationDate""=timezone('utc', now()),""Sequence""=:Sequence where ""OriginalId""=:Id;");
      using IDbConnection cn = GetConnection(sessionContext);
      // Both statements run in one Execute call on one connection; no explicit transaction is
      // opened on this path.
      cn.Execute(sb.ToString(), q);
    }

    // Returns the same instance that was passed in, now carrying the assigned Id, RecurringId,
    // participant flag and default timestamps.
    return data;
  }

  /// <summary>
  /// Reads the tombstone rows logged for one Uid in one calendar.
  /// </summary>
  public List<EventDeletedData> GetDeletedEvent(long calendarId, string uid)
  {
    var q = new DynamicParameters();
    var condition = new List<string>(2);
    condition.Add(@"""CalendarId""=:calendarId");
    condition.Add(@"""Uid""=:uid");
    q.Add(":calendarId", calendarId);
    q.Add(":uid", uid);
    string where = SqlHelper.GetWhere(condition, " AND ");

    var query =
      $@"SELECT  ""Id"",""CalendarId"",""Uid"",""LastModificationDate"" FROM public.""EventDeleted"" {where}";

    using IDbConnection cn = GetConnection();
    return cn.Query<EventDeletedData>(query, q, commandType: CommandType.Text).ToList();
  }

  /// <summary>
  /// Reads a calendar's tombstones, limited to those modified at or after time when time is given.
  /// The time parameter is always bound but is referenced only when that filter is added.
  /// </summary>
  public List<EventDeletedData> GetDeletedEvents(long calendarId, DateTime? time = null)
  {
    var condition = new List<string>(2);
    condition.Add(@$"""CalendarId""=:calendarId");

    if (time != null) {
      condition.Add(@"""LastModificationDate"">=:time");
    }

    var q = new DynamicParameters();
    q.Add(":calendarId", calendarId);
    q.Add(":time", time);

    string where = SqlHelper.GetWhere(condition, " AND ");

    var query =
      $@"SELECT  ""Id"",""CalendarId"",""Uid"",""LastModificationDate"" FROM public.""EventDeleted"" {where}";

    using IDbConnection cn = GetConnection();
    return cn.Query<EventDeletedData>(query, q, commandType: CommandType.Text).ToList();
  }

  /// <summary>
  /// Upserts each participant by event, entity Id and entity type. An existing row gets its Visit
  /// and AccessType updated, and a missing one is inserted; in both cases the row Id is written
  /// back into the passed item.
  /// </summary>
  public void InsertParticipants(long eventDetailId, List<EventParticipant> participants,
    ISessionContext sessionContext = null)
  {
    ArgumentNullException.ThrowIfNull(participants);

    using IDbConnection cn = GetConnection(sessionContext);
    foreach (EventParticipant item in participants) {
      var parameters =
        new { EventId = eventDetailId, EntityId = item.EntityId, EntityType = (int)item.EntityType, Visit = (int?)item.Visit, AccessType = (int)item.AccessType };
      // Looks for a row with the same event, entity and type, which decides between update and
      // insert.
      var id = cn.ExecuteScalar<long?>(
        "SELECT \"Id\" FROM public.\"EventParticipants\" WHERE \"EventId\"=:EventId AND \"EntityId\"=:EntityId AND \"EntityType\"=:EntityType",
        parameters);

      if (id != null) {
        item.Id = id.Value;
        // Only Visit and AccessType change on an existing row; a null Visit is stored as null.
        cn.Execute(
          "UPDATE public.\"EventParticipants\" SET \"Visit\"=:Visit,\"AccessType\"=:AccessType WHERE \"Id\"=:Id",
          new { Id = item.Id, Visit = (int?)item.Visit, AccessType = (int)item.AccessType });
      }
      else {
        item.Id = cn.ExecuteScalar<long>(
          "INSERT INTO public.\"EventParticipants\"(\"EventId\",\"EntityId\",\"EntityType\",\"Visit\",\"AccessType\") VALUES(:EventId,:EntityId,:EntityType,:Visit,:AccessType) RETURNING \"Id\"",
          parameters);
      }
    }
  }

  /// <summary>
  /// Changes only AccessType, one UPDATE per participant keyed by its Id, with values read from the
  /// item's properties.
  /// </summary>
  public void UpdateParticipants(List<EventParticipant> participants, ISessionContext sessionContext = null)
  {
    ArgumentNullException.ThrowIfNull(participants);

    using IDbConnection cn = GetConnection(sessionContext);
    foreach (EventParticipant item in participants) {
      cn.Execute("update public.\"EventParticipants\" set \"AccessType\"=:AccessType where \"Id\"=:Id", item);
    }
  }

  /// <summary>
  /// Insert-if-missing followed by an unconditional update, in one batch. A just-inserted row is
  /// updated with the same values, and the RETURNING clause of the UPDATE supplies the row that is
  /// mapped. A missing category is stored as 0.
  /// </summary>
  public EventCustomization SaveCustomization(EventCustomization customization, ISessionContext sessionContext = null)
  {
    ArgumentNullException.ThrowIfNull(customization);
    var q = @"INSERT INTO public.""EventCustomization""
								(""EventId"", ""UserId"", ""CategoryId"", ""UpdateDefaultNotifications"")
								SELECT :eventId, :userId, :categoryId, :updateDefaultNotifications WHERE NOT EXISTS (SELECT ec.""UserId"" FROM public.""EventCustomization"" as ec WHERE ec.""EventId""=:eventId AND ec.""UserId""=:userId);";
    q +=
      @"UPDATE public.""EventCustomization""
					   SET 
					       ""CategoryId""=:categoryId, 
					       ""UpdateDefaultNotifications""=:updateDefaultNotifications
						WHERE ""EventId""=:eventId AND ""UserId""=:userId
						RETURNING  
							""EventId"",
							""UserId"",
							""CategoryId"",
							""UpdateDefaultNotifications"";";

    var args = new {
      eventId = customization.EventId,
      userId = customization.UserId,
      categoryId = customization.CategoryId ?? 0,
      updateDefaultNotifications = customization.UpdateDefaultNotifications
    };

    using IDbConnection cmd = GetConnection(sessionContext);
    return cmd.QuerySingle<EventCustomization>(q, args);
  }

  /// <summary>
  /// A null or empty id list throws ArgumentException. The ids are written into the IN list and the
  /// user Id is bound.
  /// </summary>
  public List<EventCustomization> GetCustomizations(List<long> eventIds, long userId)
  {
    if (!eventIds.FastAny()) {
      throw new ArgumentException("Ids can't be empty");
    }

    var condition = $@"WHERE ""EventId"" IN ({string.Join(',', eventIds)}) AND ""UserId""=@userId";

    string query = $"""
                    SELECT 
                    	"EventId",
                    	"UserId",
                    	"CategoryId",
                    	"UpdateDefaultNotifications"
                    FROM public."EventCustomization" {condition}
                    """;

    var args = new { userId };
    using IDbConnection connection = GetConnection();
    return connection.Query<EventCustomization>(query, args, commandType: CommandType.Text).ToList();
  }

  /// <summary>
  /// Clears a whole calendar. The order matters: tombstones are logged first for rows with a Uid,
  /// and then dependent rows are deleted. Directories, participants, exceptions of each recurrence,
  /// attendance and recurrence rows are found through subqueries on EventDetails, so those
  /// subqueries must run before the event detail rows are removed. The calendar's Events rows are
  /// deleted last.
  /// </summary>
  public void ClearCalendar(long id, ISessionContext sessionContext)
  {
    using IDbConnection connection = GetConnection(sessionContext);
    connection.Execute(
      @"INSERT INTO public.""EventDeleted""( ""CalendarId"",""Uid"") SELECT ""CalendarId"",""Uid"" FROM public.""EventDetails"" where ""CalendarId""=:calendarId AND ""Uid"" is not null; DELETE FROM public.""EventDirectories"" where ""EventId"" IN(SELECT ""Id"" FROM public.""EventDetails"" where ""CalendarId""=:calendarId); DELETE FROM public.""EventParticipants"" where ""EventId"" IN(SELECT ""Id"" FROM public.""EventDetails"" where ""CalendarId""=:calendarId);DELETE FROM public.""EventExceptions"" where ""FromRecurringId"" IN(SELECT ""RecurringId"" FROM public.""EventDetails"" where ""CalendarId""=:calendarId);DELETE FROM public.""EventAttending""  where ""EventId""  IN(SELECT ""Id"" FROM public.""EventDetails"" where ""CalendarId""=:calendarId);DELETE FROM public.""EventRecurring"" where ""Id"" IN(SELECT ""RecurringId"" FROM public.""EventDetails"" where ""CalendarId""=:calendarId AND ""RecurringId"" is not null);DELETE FROM public.""EventDetails"" where ""CalendarId""=:calendarId;DELETE FROM public.""Events"" where ""CalendarId""=:calendarId", new { calendarId = id }, commandType: CommandType.Text);
  }

  /// <summary>
  /// Удаляет событие, событие добавляется в таблицу удаленных событий, для передачи.
  /// </summary>
  public void Delete(long id, ISessionContext sessionContext = null)
  {
    using IDbConnection cn = GetConnection(sessionContext);

    // добавляем в таблицу удаленных событий
    cn.Execute(@"INSERT INTO public.""EventDeleted""( ""CalendarId"",""Uid"") SELECT ""CalendarId"",""Uid"" FROM public.""EventDetails"" where ""Id""=:eventId AND ""Uid"" is not null; DELETE FROM public.""EventDirectories"" where ""EventId""=:eventId;  DELETE FROM public.""EventParticipants"" where ""EventId""=:eventId; DELETE FROM public.""EventExceptions"" where ""FromRecurringId"" IN(SELECT ""RecurringId"" FROM public.""EventDetails"" where ""Id""=:eventId AND ""RecurringId"" is not null);;DELETE FROM public.""EventRecurring"" where ""Id"" IN(SELECT ""RecurringId"" FROM public.""EventDetails"" where ""Id""=:eventId AND ""RecurringId"" is not null);DELETE FROM public.""EventAttending"" where ""EventId""=:eventId;DELETE FROM public.""EventDetails"" where ""Id"" =:eventId;DELETE FROM public.""Events"" where ""DetailId""=:eventId;UPDATE public.""EventDetails"" SET ""Status"" = 2 where ""OriginalId"" =:eventId;",
                new { eventId = id }, commandType: CommandType.Text);
  }

  /// <summary>
  ///   <para>Получить список категорий</para>
  /// </summary>
  public List<EventCategory> GetCategories(int userId)
  {
    using IDbConnection connection = GetConnection();
    // Returns shared categories, which have a null UserId, together with the given user's own
    // categories.
    return connection.Query<EventCategory>(@"SELECT ""Id"" ,""Name"" ,""Order"" ,""IconId"" ,""Timestamp"",""Color"" FROM public.""EventCategories"" WHERE ""UserId"" is NULL OR ""UserId""=:userId", new { userId }, commandType: CommandType.Text)
      .ToList();
  }

  /// <summary>
  /// Links a document to an event as a material.
  /// </summary>
  public void AddMaterial(long documentId, long eventId, ISessionContext sessionContext = null)
  {
    using IDbConnection cn = GetConnection(sessionContext);
    // If the insert hits a conflicting existing row, it is skipped instead of raising an error, so
    // attaching the same document twice is a no-op.
    cn.Execute(
      "INSERT INTO public.\"EventMaterials\" (\"EventId\" ,\"DocumentId\") values (:eventId, :documentId) ON CONFLICT DO NOTHING;",
      new { documentId, eventId });
  }

  /// <returns>Возвращает true если у события остались файлы</returns>
  public bool DeleteMaterial(long documentId, long eventId)
  {
    using IDbConnection cn = GetConnection();
    // Removes the link and then selects any material still linked to the event. The scalar is null
    // when none remain, so the method returns true only if the event still has materials.
    long? id = cn.ExecuteScalar<long?>(
      "DELETE FROM public.\"EventMaterials\" WHERE \"EventId\"=:EventId  AND \"DocumentId\"=:DocumentId;  SELECT \"Id\" FROM public.\"EventMaterials\"  WHERE \"EventId\"=:EventId;",
      new { documentId, eventId }, commandType: CommandType.Text);

    return id != null;
  }

  /// <summary>
  ///   <para>Обновляет uid события</para>
  /// </summary>
  public void UpdateUid(long id, string uid)
  {
    // Overwrites the Uid of one event row; linked copies are not touched.
    var p = new { id, uid };
    using IDbConnection cn = GetConnection();
    cn.Execute("UPDATE public.\"EventDetails\"  SET\"Uid\" = :uid  WHERE \"Id\"=:id", p, commandType: CommandType.Text);
  }

  /// <summary>
  ///   <para>Обновляет наличие документов в событии</para>
  /// </summary>
  public void UpdateHasMaterial(long eventId, bool hasMaterial, ISessionContext sessionContext = null)
  {
    // Sets the materials flag on one event row only; it does not check EventMaterials.
    var p = new { hasMaterial, eventId };
    using IDbConnection cn = GetConnection(sessionContext);
    cn.Execute("UPDATE public.\"EventDetails\"  SET \"HasMaterials\" = :hasMaterial  WHERE \"Id\"=:eventId", p,
      commandType: CommandType.Text);
  }

  /// <summary>
  /// Sets one notification-presence value on many events in a single statement.
  /// </summary>
  public void UpdateNotificationsPresence(List<long> ids, NotificationsPresence presence, ISessionContext context = null)
  {
    // unnest expands the bound id list into rows for the IN test, so the whole list travels as one
    // array parameter.
    string sqlQuery = """
                      UPDATE public."EventDetails" SET "NotificationsPresence" = :presence WHERE "Id"
                          IN (SELECT unnest(:ids))
                      """;

    using IDbConnection cn = GetConnection(context);
    // The enum is sent as its int value.
    cn.Execute(sqlQuery, new { presence = (int)presence, ids });
  }

  /// <summary>
  /// Returns the document Ids linked to the event.
  /// </summary>
  public List<long> GetMaterials(long eventId, ISessionContext sessionContext)
  {
    using IDbConnection cn = GetConnection(sessionContext);
    return cn.Query<long>("SELECT  \"DocumentId\"  FROM public.\"EventMaterials\"  where \"EventId\"=:eventId", new { eventId }, commandType: CommandType.Text).ToList();
  }

  /// <summary>
  ///   <para>Удалить из участников.</para>
  /// </summary>
  /// <remarks>Также удаляет записи из таблицы участия в событии.</remarks>
  public void RemoveParticipants(long eventId, List<long> ids, EntityTypes entityTypes,
    ISessionContext sessionContext = null)
  {
    // An empty or missing id list returns without touching the database.
    if (!ids.FastAny()) {
      return;
    }

    // The ids and event Id are written into the SQL text. Participant rows are deleted only for
    // the given entity type, while attendance rows are deleted by ContactId using the same ids
    // whatever the type.
    string p = string.Join(",", ids);
    string query =
      $"DELETE FROM public.\"EventParticipants\" " +
      $"WHERE \"EventId\"={eventId} AND  ( (\"EntityId\" IN ({p}) AND \"EntityType\"={(int)entityTypes})  );" +
      $"delete from public.\"EventAttending\" where \"EventId\" = {eventId} and \"ContactId\" in ({p});";

    using IDbConnection cn = GetConnection(sessionContext);
    cn.Execute(query, commandType: CommandType.Text);
  }

  /// <summary>
  ///   <para>
  ///     Получить коллекцию участников события
  ///   </para>
  /// </summary>
  public List<EventParticipant> GetParticipants(long eventId, ISessionContext sessionContext = null)
  {
    using IDbConnection connection = GetConnection(sessionContext);
    // All participant rows of one event, of every entity type.
    return connection.Query<EventParticipant>(SelectParticipant + "WHERE ep.\"EventId\"=:eventId", new { eventId }, commandType: CommandType.Text)
      .ToList();
  }

  /// <summary>
  ///   <para>
  ///     Получить имена контактов, приглашенных на событие
  ///   </para>
  /// </summary>
  public List<EventParticipantInfo> GetParticipantsInfo(long eventId, ISessionContext sessionContext = null)
  {
    using IDbConnection connection = GetConnection(sessionContext);

    // Only contact participants are listed. The LEFT JOIN keeps a participant whose contact row is
    // missing, with null name and email.
    string query = $"""
                    select p."EntityId" as "ContactId", c."FullName", c."Email" from public."EventParticipants" p
                      left join public."Contacts" c on c."Id" = p."EntityId"
                      where "EntityType" ={(int)EntityTypes.Contact} and "EventId"=:eventId
                    """;

    return connection.Query<EventParticipantInfo>(query, new { eventId }, commandType: CommandType.Text).ToList();
  }

  /// <summary>
  ///   <para>Коллекция участников</para>
  /// </summary>
  public List<EventParticipant> GetParticipants(List<long> eventIds, long contactId,
    ISessionContext sessionContext = null)
  {
    // An empty id list returns an empty list without a query.
    if (!eventIds.FastAny()) {
      return [];
    }

    // A contactId of -1 selects every contact participant of the listed events; any other value
    // limits the rows to that contact.
    string query = contactId == -1
      ? SelectParticipant + "WHERE ep.\"EventId\" IN (" + string.Join(",", eventIds) + ") " + $@"AND ""EntityType""=:type"
      : SelectParticipant + "WHERE ep.\"EventId\" IN (" + string.Join(",", eventIds) + ") " + $@"and ""EntityId""=:contactId AND ""EntityType""=:type";

    using IDbConnection connection = GetConnection(sessionContext);
    return connection.Query<EventParticipant>(query, new { contactId, type = (int)EntityTypes.Contact }, commandType: CommandType.Text)
      .ToList();
  }

  /// <summary>
  /// Participant rows of any event for the given contacts, restricted to the Contact entity type.
  /// </summary>
  public List<EventParticipant> GetParticipants(List<long> contactIds)
  {
    if (!contactIds.FastAny()) {
      return [];
    }

    // The contact ids are written into the IN list and only the type is bound.
    string query = SelectParticipant + "WHERE ep.\"EntityId\" IN (" + string.Join(",", contactIds) + ") " +
                   $@" AND ""EntityType""=:type";

    using IDbConnection connection = GetConnection();
    return connection.Query<EventParticipant>(query, new { type = (int)EntityTypes.Contact }, commandType: CommandType.Text)
      .ToList();
  }

  /// <summary>
  /// Moves one event row to another calendar; linked copies keep their calendar.
  /// </summary>
  public void ChangeCalendar(long calendarId, long eventId)
  {
    var p = new { eventId, calendarId };
    using IDbConnection cn = GetConnection();
    cn.Execute("UPDATE public.\"EventDetails\"  SET \"CalendarId\" = :calendarId WHERE \"Id\"=:eventId", p, commandType: CommandType.Text);
  }

  /// <summary>
  /// Moves one event row to another calendar and owner in a single UPDATE.
  /// </summary>
  public void ChangeOwner(long calendarId, long eventId, long ownerId)
  {
    var p = new { eventId, calendarId, ownerId };
    using IDbConnection cn = GetConnection();
    cn.Execute("UPDATE public.\"EventDetails\"  SET \"CalendarId\" = :calendarId,\"OwnerId\" = :ownerId WHERE \"Id\"=:eventId", p, commandType: CommandType.Text);
  }

  /// <summary>
  ///   <para>Получить участника события</para>
  /// </summary>
  public EventParticipant GetParticipant(long id, ISessionContext sessionContext = null)
  {
    // Looks up by the participant row's own Id; FirstOrDefault returns null when no row exists.
    var query =
      SelectParticipant + "WHERE ep.\"Id\"=:id";
    using IDbConnection cn = GetConnection(sessionContext);
    return cn.Query<EventParticipant>(query, new { id }, commandType: CommandType.Text).FirstOrDefault();
  }

  /// <summary>
  /// Moves every contact participation from one contact Id to another, across all events.
  /// </summary>
  public void UpdateParticipantContacts(long id, long newId)
  {
    string query = @$"UPDATE public.""EventParticipants"" SET ""EntityId"" = :newId WHERE ""EntityId"" = :id AND ""EntityType"" = {(int)EntityTypes.Contact}";
    using IDbConnection cn = GetConnection();
    cn.Query(query, new { newId, id }, commandType: CommandType.Text);
  }

  /// <summary>
  /// Returns every row with this Uid for the owner. There can be several, because Save treats rows
  /// with the same owner and Uid but different RecurrenceDt as distinct events.
  /// </summary>
  public List<EventDetail> GetEvent(string uid, long ownerId, ISessionContext sessionContext)
  {
    using IDbConnection connection = GetConnection(sessionContext);
    return connection.Query<EventInternal>(@"SELECT ed.""LastModificationDate"",ed.""Timestamp"",ed.""Id"",ed.""OwnerId"",ed.""ParentId"",ed.""CalendarId"",ed.""CategoryId"",ed.""RecurringId""," +
                                           @"ed.""Type"",ed.""Name"",ed.""ExternalId"",ed.""Description"",ed.""DurationInSeconds"",ed.""Place"",ed.""Address"",ed.""GeoId""," +
                                           @"ed.""IsPrivate"",ed.""HasMaterials"",ed.""HasParticipant"",ed.""Status"",ed.""CancelledAt"",ed.""Uid"",ed.""IsAllDay"",ed.""TimeZoneId""," +
                                           @"ed.""EndTimeZoneId"",ed.""Sequence"",ed.""OrganizerId"",ed.""SourceType"",ed.""IsFree"",ed.""RecurrenceDt"",ed.""StartDate"",ed.""OriginalId""," +
                                           @"ed.""AccessType"",ed.""CreatorId"", ed.""NotificationsPresence"",ed.""ResponseTimestamp"",ed.""ResponseSendStatus"",ed.""ResponseSendStatusTimestamp""," +
                                           @"c.""TimeZoneId"" as ""CalendarTimeZoneId"",ec.""Name"" as CategoryName,ec.""Order"" as CategoryOrder,ec.""IconId"" as CategoryIconId," +
                                           @"er.""EndDate"",er.""Interval"" as RecurringInterval,er.""Hours"",er.""Minutes"",er.""Seconds""," +
                                           @"er.""DayNumber"" as RecurringDayNumber,er.""MonthNumber"" as RecurringMonthNumber,er.""WeekNumber"" as RecurringWeekNumber," +
                                           @"er.""DayOfWeek"" as RecurringDayOfWeek,er.""Count"" FROM public.""EventDetails"" ed " +
                                           @"LEFT JOIN public.""Calendars"" c ON c.""Id""=ed.""CalendarId"" " +
                                           @"LEFT JOIN public.""EventCategories"" ec ON ec.""Id""=ed.""CategoryId"" " +
                                           @"LEFT JOIN public.""EventRecurring"" er ON er.""Id""=ed.""RecurringId"" " +
                                           @"where ed.""Uid""=:uid and ed.""OwnerId""=:ownerId", new { uid, ownerId }, commandType: CommandType.Text)
      .Select(MapDetails)
      .ToList();
  }

  /// <summary>
  /// Lightweight listing for a calendar: only LastModificationDate and Uid are filled, and the
  /// other properties keep their defaults.
  /// </summary>
  public List<EventDetail> GetCalendarItems(long calendarId)
  {
    const string select = @"select ""LastModificationDate"",""Uid"" from public.""EventDetails"" where ""CalendarId""=:calendarId";
    using IDbConnection cn = GetConnection();
    return cn.Query<EventDetail>(select, new { calendarId }, commandType: CommandType.Text).ToList();
  }

  /// <summary>
  /// Updates start and duration of the event and of every row whose OriginalId points to it, so
  /// linked copies keep the same time. Values are read from the detail's properties.
  /// </summary>
  public void SaveTime(EventDetail data, ISessionContext sessionContext = null)
  {
    using IDbConnection cn = GetConnection(sessionContext);
    string query =
      @"UPDATE public.""EventDetails"" SET ""StartDate""=:StartDate,""DurationInSeconds""=:durationInSeconds WHERE ""Id""=:id or ""OriginalId""=:id";
    cn.Execute(query, data, commandType: CommandType.Text);
  }

  /// <summary>
  /// Deletes the linked copies of an event that belong to the listed owners; the original row
  /// stays.
  /// </summary>
  public void DeleteEventLinks(long eventId, List<long> ownerIds, ISessionContext sessionContext)
  {
    // The owner ids are written into the IN list; the event Id is bound.
    string q = @"DELETE FROM public.""EventDetails"" where ""OriginalId""=:eventId and ""OwnerId"" in (" + string.Join(",", ownerIds) + ");";
    using IDbConnection cn = GetConnection(sessionContext);
    cn.Execute(q, new { eventId }, commandType: CommandType.Text);
  }

  /// <summary>
  /// EXISTS always returns exactly one boolean row, so QueryFirst does not fail when the event has
  /// no materials.
  /// </summary>
  public bool HasMaterials(long eventId, ISessionContext sessionContext)
  {
    using IDbConnection cn = GetConnection(sessionContext);
    bool result = cn.QueryFirst<bool>(
      @"select exists (select true from public.""EventMaterials"" where ""EventId""=:eventId)",
      new { eventId }, commandType: CommandType.Text);
    return result;
  }

  /// <summary>
  /// Pages through a calendar's events that start after the current moment, ordered by start.
  /// </summary>
  public List<EventDetailShortInfo> GetShortEventDetails(long calendarId, long userId, long offset,
    int pageSize, ISessionContext sessionContext = null)
  {
    // CURRENT_TIMESTAMP AT TIME ZONE 'UTC' gives the current time as a UTC value without zone for
    // comparison with StartDate. LIMIT and OFFSET give the page, so offset 40 with page size 20
    // returns the third page.
    const string query = """
                         SELECT ed."LastModificationDate",ed."Timestamp",ed."Id",ed."OwnerId",ed."ParentId",ed."CalendarId",ed."CategoryId",ed."RecurringId",ed."Type",ed."Name",ed."ExternalId",ed."Description",ed."DurationInSeconds",ed."Place",ed."Address",ed."GeoId",ed."IsPrivate",ed."HasMaterials",ed."HasParticipant",ed."Status",ed."CancelledAt",ed."Uid",ed."IsAllDay",ed."TimeZoneId",ed."EndTimeZoneId",ed."Sequence",ed."OrganizerId",ed."SourceType",ed."IsFree",ed."RecurrenceDt",ed."StartDate",ed."OriginalId",ed."AccessType",ed."CreatorId", ed."NotificationsPresence",ed."ResponseTimestamp",ed."ResponseSendStatus",ed."ResponseSendStatusTimestamp",c."TimeZoneId" as "CalendarTimeZoneId",ec."Name" as CategoryName,ec."Order" as CategoryOrder,ec."IconId" as CategoryIconId,er."EndDate",er."Interval" as RecurringInterval,er."Hours",er."Minutes",er."Seconds",er."DayNumber" as RecurringDayNumber,er."MonthNumber" as RecurringMonthNumber,er."WeekNumber" as RecurringWeekNumber,er."DayOfWeek" as RecurringDayOfWeek,er."Count" FROM public."EventDetails" ed LEFT JOIN public."Calendars" c ON c."Id"=ed."CalendarId" LEFT JOIN public."EventCategories" ec ON ec."Id"=ed."CategoryId" LEFT JOIN public."EventRecurring" er ON er."Id"=ed."RecurringId"WHERE ed."CalendarId" = :calendarId AND ed."StartDate" > CURRENT_TIMESTAMP AT TIME ZONE 'UTC' ORDER BY ed."StartDate" LIMIT :pageSize OFFSET :offset
                         """;

  // Only the calendar, page size and offset are bound.
  using var connection = GetConnection(sessionContext);
  // Rows map directly to EventDetailShortInfo; MapDetails is not used here.
  return connection.Query<EventDetailShortInfo>(query, new { calendarId, pageSize, offset }, commandType: CommandType.Text).ToList();
}

  /// <summary>
  /// Reads one event by Id with the full joined projection.
  /// </summary>
  public EventDetail GetEvent(long eventId, ISessionContext sessionContext)
  {
    using IDbConnection connection = GetConnection(sessionContext);
    var ev = connection.QueryFirstOrDefault<EventInternal>(@"SELECT ed.""LastModificationDate"",ed.""Timestamp"",ed.""Id"",ed.""OwnerId"",ed.""ParentId"",ed.""CalendarId"",ed.""CategoryId"",ed.""RecurringId""," +
                                                           @"ed.""Type"",ed.""Name"",ed.""ExternalId"",ed.""Description"",ed.""DurationInSeconds"",ed.""Place"",ed.""Address"",ed.""GeoId""," +
                                                           @"ed.""IsPrivate"",ed.""HasMaterials"",ed.""HasParticipant"",ed.""Status"",ed.""CancelledAt"",ed.""Uid"",ed.""IsAllDay"",ed.""TimeZoneId""," +
                                                           @"ed.""EndTimeZoneId"",ed.""Sequence"",ed.""OrganizerId"",ed.""SourceType"",ed.""IsFree"",ed.""RecurrenceDt"",ed.""StartDate"",ed.""OriginalId""," +
                                                           @"ed.""AccessType"",ed.""CreatorId"", ed.""NotificationsPresence"",ed.""ResponseTimestamp"",ed.""ResponseSendStatus"",ed.""ResponseSendStatusTimestamp""," +
                                                           @"c.""TimeZoneId"" as ""CalendarTimeZoneId"",ec.""Name"" as CategoryName,ec.""Order"" as CategoryOrder,ec.""IconId"" as CategoryIconId," +
                                                           @"er.""EndDate"",er.""Interval"" as RecurringInterval,er.""Hours"",er.""Minutes"",er.""Seconds""," +
                                                           @"er.""DayNumber"" as RecurringDayNumber,er.""MonthNumber"" as RecurringMonthNumber,er.""WeekNumber"" as RecurringWeekNumber," +
                                                           @"er.""DayOfWeek"" as RecurringDayOfWeek,er.""Count"" FROM public.""EventDetails"" ed " +
                                                           @"LEFT JOIN public.""Calendars"" c ON c.""Id""=ed.""CalendarId"" " +
                                                           @"LEFT JOIN public.""EventCategories"" ec ON ec.""Id""=ed.""CategoryId"" " +
                                                           @"LEFT JOIN public.""EventRecurring"" er ON er.""Id""=ed.""RecurringId"" " +
                                                           @"where ed.""Id"" = :eventId LIMIT 1", new { eventId }, commandType: CommandType.Text);

    // A missing row gives null; otherwise the row goes through the shared mapper.
    return ev == null ? null : MapDetails(ev);
  }

  /// <summary>
  /// A null, empty or whitespace Uid returns an empty list without querying.
  /// </summary>
  public List<EventDetail> GetEventsByUid(string uid, ISessionContext sessionContext = null)
  {
    if (string.IsNullOrWhiteSpace(uid)) {
      return [];
    }

    using IDbConnection connection = GetConnection(sessionContext);
    // Unlike GetEvent by Uid, this does not filter by owner, so rows of every owner sharing the
    // Uid are returned.
    return connection.Query<EventInternal>(@"SELECT ed.""LastModificationDate"",ed.""Timestamp"",ed.""Id"",ed.""OwnerId"",ed.""ParentId"",ed.""CalendarId"",ed.""CategoryId"",ed.""RecurringId""," +
                                           @"ed.""Type"",ed.""Name"",ed.""ExternalId"",ed.""Description"",ed.""DurationInSeconds"",ed.""Place"",ed.""Address"",ed.""GeoId""," +
                                           @"ed.""IsPrivate"",ed.""HasMaterials"",ed.""HasParticipant"",ed.""Status"",ed.""CancelledAt"",ed.""Uid"",ed.""IsAllDay"",ed.""TimeZoneId""," +
                                           @"ed.""EndTimeZoneId"",ed.""Sequence"",ed.""OrganizerId"",ed.""SourceType"",ed.""IsFree"",ed.""RecurrenceDt"",ed.""StartDate"",ed.""OriginalId""," +
                                           @"ed.""AccessType"",ed.""CreatorId"", ed.""NotificationsPresence"",ed.""ResponseTimestamp"",ed.""ResponseSendStatus"",ed.""ResponseSendStatusTimestamp""," +
                                           @"c.""TimeZoneId"" as ""CalendarTimeZoneId"",ec.""Name"" as CategoryName,ec.""Order"" as CategoryOrder,ec.""IconId"" as CategoryIconId," +
                                           @"er.""EndDate"",er.""Interval"" as RecurringInterval,er.""Hours"",er.""Minutes"",er.""Seconds""," +
                                           @"er.""DayNumber"" as RecurringDayNumber,er.""MonthNumber"" as RecurringMonthNumber,er.""WeekNumber"" as RecurringWeekNumber," +
                                           @"er.""DayOfWeek"" as RecurringDayOfWeek,er.""Count"" FROM public.""EventDetails"" ed " +
                                           @"LEFT JOIN public.""Calendars"" c ON c.""Id""=ed.""CalendarId"" " +
                                           @"LEFT JOIN public.""EventCategories"" ec ON ec.""Id""=ed.""CategoryId"" " +
                                           @"LEFT JOIN public.""EventRecurring"" er ON er.""Id""=ed.""RecurringId"" " +
                                           @"where ed.""Uid""=:uid", new { uid }, commandType: CommandType.Text)
      .Select(MapDetails)
      .ToList();
  }

  /// <summary>
  /// Removes only the recurrence row; event rows that refer to it are not changed here.
  /// </summary>
  public void DeleteRecurring(long recurringId, ISessionContext sessionContext = null)
  {
    using IDbConnection cn = GetConnection(sessionContext);
    cn.Execute("DELETE FROM public.\"EventRecurring\" where \"Id\"=:recurringId;",
      new { recurringId }, commandType: CommandType.Text);
  }

  /// <summary>
  /// Обновить как статус так и дату события, так же обновляет поля Sequence и LastModificationDate
  /// </summary>
  public EventDetail UpdateEventState(long detailId, EventStatus status, DateTime? cancelledAt, bool updateDate, DateTime? newDate, ISessionContext ctx, string newUid = null)
  {
    // Every call sets status and cancellation time, stamps LastModificationDate with UTC now and
    // increments Sequence, so a Sequence of 3 becomes 4.
    var sb = new StringBuilder("UPDATE public.\"EventDetails\" SET \"Status\"=:Status, \"CancelledAt\"=:CancelledAt, \"LastModificationDate\"=timezone('utc', now()), \"Sequence\"=\"Sequence\" + 1");

    var p = new DynamicParameters();
    p.Add(":Id", detailId);
    p.Add(":Status", (int)status);
    p.Add(":CancelledAt", cancelledAt);

    // The start date is written only when updateDate is set, using newDate as given.
    if (updateDate) {
      sb.Append(", \"StartDate\"=:StartDate");
      p.Add(":StartDate", newDate);
    }

    // The Uid changes only when a non-empty value is passed.
    if (!string.IsNullOrEmpty(newUid)) {
      sb.Append(", \"Uid\"=:Uid");
      p.Add(":Uid", newUid);
    }

    // RETURNING sends back the updated key fields in the same round trip.
    sb.Append(" WHERE \"Id\"=:Id RETURNING \"Id\", \"OwnerId\", \"CalendarId\", \"StartDate\", \"Status\", \"CancelledAt\", \"LastModificationDate\", \"Sequence\", \"Uid\";");

    using IDbConnection cn = GetConnection(ctx);
    // Null means no event has the given Id, and null is returned.
    EventInternal result = cn.QueryFirstOrDefault<EventInternal>(sb.ToString(), p);
    if (result == null) {
      return null;
    }

    // Only the columns in the RETURNING list are filled; the other detail properties keep their
    // defaults.
    return new EventDetail {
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
  /// Builds the SET list from the requested flags and reads values by name from the detail object.
  /// </summary>
  public void UpdateResponseStatus(EventDetail eventDetail, EventFields fields, ISessionContext ctx)
  {
    var sb = new StringBuilder();
    var hasFields = false;
    sb.Append(@"update public.""EventDetails"" set ");
    // A comma is written only between present parts. For ResponseStatus combined with
    // ResponseSendStatusTimestamp, the list is ResponseSendStatus followed by
    // ResponseSendStatusTimestamp.
    if (fields.HasFlag(EventFields.ResponseTimestamp)) {
      sb.Append(@"""ResponseTimestamp""=:ResponseTimestamp");
      hasFields = true;
    }
    if (fields.HasFlag(EventFields.ResponseStatus)) {
      if (hasFields) {
        sb.Append(',');
      }
      sb.Append(@"""ResponseSendStatus""=:ResponseSendStatus");
      hasFields = true;
    }
    // The last optional part does not set hasFields because nothing is appended after it.
    if (fields.HasFlag(EventFields.ResponseSendStatusTimestamp)) {
      if (hasFields) {
        sb.Append(',');
      }
      sb.Append(@"""ResponseSendStatusTimestamp""=:ResponseSendStatusTimestamp");
    }
    sb.Append(" where \"Id\"=:Id");
    string query = sb.ToString();

    using IDbConnection cn = GetConnection(ctx);
    // Dapper binds Id and the response fields from the detail's properties.
    cn.Execute(query, eventDetail);
  }

  /// <summary>
  /// Sets the same notify status and timestamp on many participant rows at once.
  /// </summary>
  public void UpdateParticipantNotifyStatus(EventNotifySendStatus status, DateTime dt, List<long> participants,
    ISessionContext ctx)
  {
    // = ANY with the bound id list matches every listed participant Id in one statement.
    string query = "update public.\"EventParticipants\" set " +
                   "\"NotifyStatus\"=:status," +
                   "\"NotifyStatusTimestamp\"=:dt " +
                   "where \"Id\" = ANY (:participants)";
    using IDbConnection cn = GetConnection(ctx);
    // The status is passed to Dapper as the enum value itself, together with the timestamp and the
    // id list.
    cn.Execute(query, new {status, dt, participants});
  }
}
