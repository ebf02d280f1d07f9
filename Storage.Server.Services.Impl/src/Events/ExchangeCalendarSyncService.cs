/*
 * Pulls calendar appointments from Exchange Web Services into the local event store, one customer
 * at a time. SyncAsync walks every customer and SyncCustomerAsync handles one; both check the
 * Exchange settings and hand off to SyncCustomerInternal. That method takes an in-memory
 * per-customer lock, builds one ExchangeService, may swap the process-wide certificate callback
 * for the run, then ensures a calendar for each active user and syncs a time window. Each window
 * is paged through FindAppointments; every appointment is mapped to an EventDetail and created or
 * updated by its Exchange id. Stored Exchange events missing from a fully read window are deleted,
 * and remote calls go through ExecuteWithRetry with jittered backoff.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Events;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using CustomerSetting = Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Users;
using Task = System.Threading.Tasks.Task;

namespace Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// All work runs synchronously even though the public methods return tasks, so every Task
    /// handed back is already completed. The only state kept between runs is the lock cache.
    /// </summary>
    public sealed class ExchangeCalendarSyncService : IExchangeCalendarSyncService
    {
        /// <summary>
        /// Calendar name used when the settings leave CalendarName blank; EnsureCalendar also uses
        /// it to find an existing calendar by name.
        /// </summary>
        private const string DefaultCalendarName = "Exchange";
        /// <summary>
        /// Window sizes in days used only when the setting is 0; a negative setting is made
        /// positive with Math.Abs rather than replaced.
        /// </summary>
        private const int DefaultSyncDaysBack = 7;
        private const int DefaultSyncDaysForward = 30;
        /// <summary>
        /// Start of every calendar Uid this service assigns; GetCalendarUidPrefix appends a
        /// per-mailbox hash, and calendars whose Uid carries only this prefix are adopted and
        /// re-keyed.
        /// </summary>
        private const string ExchangeCalendarUidPrefix = "exch:";
        /// <summary>
        /// Attachments larger than this many bytes (10 MiB) are logged and skipped in
        /// MapAttachments.
        /// </summary>
        private const int AttachmentSizeLimitBytes = 10485760;
        /// <summary>
        /// SecondsInDay drives all-day durations and rounding; SecondsInMinute is the fallback
        /// length for appointments of zero or negative duration.
        /// </summary>
        private const long SecondsInDay = 86400;
        private const long SecondsInMinute = 60;
        /// <summary>
        /// Colors for a newly created calendar when the settings give none.
        /// </summary>
        private const string DefaultCalendarColor = "#0078d4";
        private const string DefaultBackgroundColor = "#ffffff";

        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IUserRepository _userRepository;
        private readonly IUserService _userService;
        private readonly ICalendarRepository _calendarRepository;
        private readonly ICalendarService _calendarService;
        private readonly IEventService _eventService;
        private readonly IEventRepository _eventRepository;
        private readonly ISessionProvider _sessionProvider;
        private readonly ISystemClock _clock;
        private readonly ILogger _logger;
        /// <summary>
        /// Lock store keyed by GetCustomerLockKey; it belongs to this instance, so it only keeps
        /// calls on the same service object from overlapping for one customer.
        /// </summary>
        private readonly MemoryCache _customerLocks = new MemoryCache(new MemoryCacheOptions());
        /// <summary>
        /// Entries expire on their own after this time, so a lock left in the cache cannot block a
        /// customer longer than this.
        /// </summary>
        private static readonly TimeSpan CustomerLockTtl = TimeSpan.FromMinutes(54);

        public ExchangeCalendarSyncService(
            ICustomerSettingsService customerSettingsService,
            IUserRepository userRepository,
            IUserService userService,
            ICalendarRepository calendarRepository,
            ICalendarService calendarService,
            IEventService service,
            IEventRepository repository,
            ISessionProvider sessionProvider,
            ISystemClock clock,
            ILoggerFactory loggerFactory)
        {
            _customerSettingsService = customerSettingsService;
            _userRepository = userRepository;
            _userService = userService;
            _calendarRepository = calendarRepository;
            _calendarService = calendarService;
            _eventService = service;
            _eventRepository = repository;
            _sessionProvider = sessionProvider;
            _clock = clock;
            _logger = loggerFactory.CreateLogger<ExchangeCalendarSyncService>();
        }

        /// <summary>
        /// Walks every customer in order and skips those with disabled or incomplete Exchange
        /// settings. A failure for one customer is logged and the loop moves on, but cancellation
        /// is rethrown and stops the whole run.
        /// </summary>
        public Task SyncAsync(CancellationToken cancellationToken)
        {
            var customers = _customerSettingsService.GetAll();
            foreach (var customer in customers)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Null-conditional access: a customer without Settings or without an Exchange
                // section counts as disabled.
                var exchangeSettings = customer.Settings?.Exchange;
                if (!IsEnabled(exchangeSettings))
                {
                    continue;
                }

                try
                {
                    SyncCustomerInternal(customer.Customer.Id, exchangeSettings, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Rethrown ahead of the general handler so cancellation is never logged as a
                    // sync failure.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        ex,
                        "Exchange synchronization failed for customer {CustomerId}: {Message}",
                        customer.Customer.Id,
                        ex.Message);
                }
            }

            // Everything above ran synchronously, so the completed task carries no pending work.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Syncs a single customer with the same rules as SyncAsync: missing or disabled settings
        /// return at once, failures are logged, cancellation propagates.
        /// </summary>
        public Task SyncCustomerAsync(int customerId, CancellationToken cancellationToken)
        {
            var customerSettings = _customerSettingsService.Get(customerId);
            if (!IsEnabled(customerSettings?.Exchange))
            {
                return Task.CompletedTask;
            }

            try
            {
                // IsEnabled has already rejected a null Exchange section, so this check only
                // covers a null customerSettings that the compiler cannot rule out.
                if (customerSettings != null)
                {
                    SyncCustomerInternal(customerId, customerSettings.Exchange, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Exchange synchronization failed for customer {CustomerId}: {Message}",
                    customerId,
                    ex.Message);
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Lists the calendar each eligible user syncs into. EnsureCalendar runs for every user, so
        /// this call can create calendars or rewrite their Uids. Disabled Exchange settings give an
        /// empty collection.
        /// </summary>
        public Task<IReadOnlyCollection<ExchangeUserCalendarInfo>> GetCalendarsAsync(int customerId, CancellationToken cancellationToken)
        {
            var settings = _customerSettingsService.Get(customerId);
            if (!IsEnabled(settings?.Exchange))
            {
                return Task.FromResult<IReadOnlyCollection<ExchangeUserCalendarInfo>>(Array.Empty<ExchangeUserCalendarInfo>());
            }

            // One session serves every EnsureCalendar call and is disposed when the method
            // returns.
            using var dbContext = _sessionProvider.Get();
            var results = new List<ExchangeUserCalendarInfo>();

            if (settings != null)
            {
                foreach (var user in LoadUsers(customerId, settings.Exchange, cancellationToken))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var calendar = EnsureCalendar(user, settings.Exchange, dbContext);
                    results.Add(new ExchangeUserCalendarInfo
                    {
                        UserId = user.Id,
                        CustomerId = user.CustomerId,
                        Email = user.Email,
                        CalendarId = calendar.Id,
                        CalendarName = calendar.Name
                    });
                }
            }

            return Task.FromResult<IReadOnlyCollection<ExchangeUserCalendarInfo>>(results);
        }

        /// <summary>
        /// Steps run in order: lock, users, Exchange client, certificate scope, window, session.
        /// Every early return still passes through the finally that releases the lock.
        /// </summary>
        private void SyncCustomerInternal(
            int customerId,
            CustomerSetting.ExchangeIntegrationSettings settings,
            CancellationToken cancellationToken)
        {
            // A second call for the same customer while a run holds the lock returns without
            // syncing instead of waiting.
            if (!TryAcquireCustomerLock(customerId))
            {
                _logger.LogInformation("Skip Exchange synchronization for customer {CustomerId} because a lock is already active.", customerId);
                return;
            }

            try
            {
                // Materialized so the empty check and the user loop do not enumerate LoadUsers
                // twice.
                var users = LoadUsers(customerId, settings, cancellationToken).ToList();
                if (users.Count == 0)
                {
                    _logger.LogInformation("No Exchange-enabled users found for customer {CustomerId}", customerId);
                    return;
                }

                ExchangeService exchangeService;
                try
                {
                    // A blank Url or credentials, or an invalid Url, throws here; the error is
                    // logged and no user of this customer is touched.
                    exchangeService = CreateExchangeService(settings);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Unable to initialize Exchange service for customer {CustomerId}: {Message}", customerId, ex.Message);
                    return;
                }

                // Disposed when this method ends, so the earlier global callback is back in place
                // after all users are synced.
                using var certificateScope = ConfigureCertificateValidation(exchangeService, settings);

                var now = _clock.UtcNow.UtcDateTime;
                // Example: SyncDaysBack 0 uses 7, so with now at noon the window starts seven days
                // earlier at noon; a setting of -3 becomes 3 days back.
                var windowStart = now.AddDays(-Math.Abs(settings.SyncDaysBack == 0
                    ? DefaultSyncDaysBack
                    : settings.SyncDaysBack));
                var windowEnd = now.AddDays(Math.Abs(settings.SyncDaysForward == 0
                    ? DefaultSyncDaysForward
                    : settings.SyncDaysForward));

                // Single session shared by all users of the customer.
                using var dbContext = _sessionProvider.Get();

                foreach (var user in users)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var calendar = EnsureCalendar(user, settings, dbContext);
                        SynchronizeUser(exchangeService, user, calendar, windowStart, windowEnd, settings, dbContext, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (ServiceResponseException serviceEx)
                    {
                        // An Exchange response error for one mailbox is logged and the next user
                        // is still synced.
                        _logger.LogError(
                            serviceEx,
                            "Exchange response error for user {UserId} ({Email}): {Message}",
                            user.Id,
                            user.Email,
                            serviceEx.Message);
                    }
                    catch (Exception ex)
                    {
                        // Any other failure is also limited to this user; only cancellation ends
                        // the loop.
                        _logger.LogError(
                            ex,
                            "Failed to synchronize Exchange calendar for user {UserId} ({Email}): {Message}",
                            user.Id,
                            user.Email,
                            ex.Message);
                    }
                }
            }
            finally
            {
                // Runs on success, failure and cancellation alike, so the lock never outlives the
                // run unless this line itself fails.
                ReleaseCustomerLock(customerId);
            }
        }

        /// <summary>
        /// Reads the user's calendar folder in pages over the window, upserts each appointment and,
        /// only when the whole window was read, deletes stored events that no longer appear.
        /// </summary>
        private void SynchronizeUser(
            ExchangeService exchangeService,
            User user,
            Calendar calendar,
            DateTime start,
            DateTime end,
            CustomerSetting.ExchangeIntegrationSettings settings,
            ISessionContext dbContext,
            CancellationToken cancellationToken)
        {
            // Targets the Calendar folder of the mailbox named by the user's email, so every user
            // is reached through the single service credential.
            var folderId = new FolderId(WellKnownFolderName.Calendar, user.Email);
            // FindAppointments only fetches ids, times and modification time; the full property
            // set is loaded afterwards in one batch call per page.
            var minimalProperties = new PropertySet(BasePropertySet.IdOnly)
            {
                AppointmentSchema.Start,
                AppointmentSchema.End,
                ItemSchema.LastModifiedTime
            };
            var loadSet = BuildPropertySet(settings);
            // Collects every Exchange id seen in the window, ignoring case, for
            // ReconcileDeletedEvents.
            var exchangeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Turned false when a full page cannot move the start forward, meaning some
            // appointments in the window were never read.
            var windowComplete = true;

            var pageStart = start;
            do
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each page reopens the view at pageStart; a null settings or a PageSize of 0 or
                // less falls back to 200 items per page. CalendarView expands recurring series
                // into single occurrences.
                var pageView = new CalendarView(pageStart, end)
                {
                    PropertySet = minimalProperties,
                    MaxItemsReturned = settings?.PageSize > 0 ? settings.PageSize : 200
                };

                // Retried on transient, timeout and network errors; any other error ends this
                // user's sync.
                var result = ExecuteWithRetry(() => exchangeService.FindAppointments(folderId, pageView), cancellationToken);
                if (result.Items.Count <= 0)
                {
                    break;
                }

                // One request loads full properties for the whole page; the lambda returns true
                // only because ExecuteWithRetry needs a result.
                ExecuteWithRetry(() =>
                {
                    exchangeService.LoadPropertiesForItems(result.Items, loadSet);
                    return true;
                }, cancellationToken);

                foreach (var appointment in result.Items)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Appointments without an id are not recorded here, and UpsertEvent skips them
                    // too.
                    var exportKey = appointment.Id?.UniqueId;
                    if (!string.IsNullOrEmpty(exportKey))
                    {
                        exchangeIds.Add(exportKey);
                    }

                    UpsertEvent(appointment, user, calendar, settings, dbContext, cancellationToken);
                }

                // Paging advances by start time, not by offset: the next page begins from the
                // latest start seen in this one.
                var latest = result.Items.Max(i => i.Start);
                // When Exchange reports nothing more, the next query starts one millisecond past
                // the latest start; the loop continues only while that is before end.
                var nextStart = latest.AddMilliseconds(1);
                // With more items pending, the next page starts exactly at latest so appointments
                // sharing that start are not skipped; they may be read twice, and the upsert and
                // the id set absorb the repeat.
                if (result.MoreAvailable)
                {
                    if (latest > pageStart)
                    {
                        nextStart = latest;
                    }
                    else
                    {
                        // Latest did not pass pageStart, so every item in the full page started at
                        // or before it and later items cannot be reached by this paging;
                        // reconciliation is switched off.
                        windowComplete = false;
                    }
                }

                // Stops when the start would not move forward. Example: a page opened at 10:00
                // whose items all began at 09:00 gives nextStart 09:00:00.001, which is not after
                // 10:00, so the loop ends.
                if (nextStart <= pageStart)
                {
                    break;
                }

                pageStart = nextStart;
            }
            while (pageStart < end);

            // Deleting only after a complete read keeps events that were merely not fetched from
            // being removed.
            if (windowComplete)
            {
                ReconcileDeletedEvents(user, calendar, start, end, exchangeIds, dbContext, cancellationToken);
            }
            else
            {
                _logger.LogWarning(
                    "Skip reconciliation of removed Exchange events for user {UserId} because not all appointments in the window could be read.",
                    user.Id);
            }
        }

        /// <summary>
        /// Returns false when an entry for the customer exists; otherwise stores one that expires
        /// after CustomerLockTtl and returns true. Only the key's presence matters, not the stored
        /// value.
        /// </summary>
        private bool TryAcquireCustomerLock(int customerId)
        {
            var lockKey = GetCustomerLockKey(customerId);
            if (_customerLocks.TryGetValue(lockKey, out _))
            {
                return false;
            }

            _customerLocks.Set(lockKey, true, new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = CustomerLockTtl
            });

            return true;
        }

        private void ReleaseCustomerLock(int customerId)
        {
            _customerLocks.Remove(GetCustomerLockKey(customerId));
        }

        /// <summary>
        /// Example: customer 42 uses the key ExchangeSync:42.
        /// </summary>
        private static string GetCustomerLockKey(int customerId) => $"ExchangeSync:{customerId}";

        /// <summary>
        /// Creates or updates one stored event found by the appointment's Exchange UniqueId and the
        /// user id; an existing event is replaced only when ShouldUpdate finds the mapped one
        /// newer.
        /// </summary>
        private void UpsertEvent(
            Appointment appointment,
            User user,
            Calendar calendar,
            CustomerSetting.ExchangeIntegrationSettings settings,
            ISessionContext dbContext,
            CancellationToken cancellationToken)
        {
            var exportKey = appointment.Id?.UniqueId;
            if (string.IsNullOrWhiteSpace(exportKey))
            {
                return;
            }

            // Session marked as Exchange-sourced with the default NotifyChannels value; it is
            // disposed when this method returns.
            using var session = _eventService.CreateSession(
                dbContext,
                default(Storage.Server.Services.Events.NotifyChannels),
                user,
                EventSourceType.Exchange);

            // Mapping happens before the lookup, so attachments are downloaded even when the
            // stored event turns out to be current.
            var detail = MapAppointment(appointment, user, calendar, settings, cancellationToken);
            var existing = _eventRepository.GetByExternalId(exportKey, user.Id, dbContext);

            if (existing == null)
            {
                _eventService.CreateMasterEvent(detail, session);
                return;
            }

            // The stored id is kept, and the stored Uid is kept when the mapped one is empty, so
            // the update targets the same event.
            detail.Id = existing.Id;
            if (string.IsNullOrEmpty(detail.Uid))
            {
                detail.Uid = existing.Uid;
            }
            // The calendar comes from the stored event, so an existing event stays in its calendar
            // even if EnsureCalendar now returns another one.
            detail.CalendarId = existing.CalendarId;

            if (ShouldUpdate(existing, detail))
            {
                _eventService.UpdateMasterEvent(detail, existing, session);
            }
        }

        /// <summary>
        /// Deletes stored Exchange events of this user and calendar in the window whose ExternalId
        /// was not seen during the read.
        /// </summary>
        private void ReconcileDeletedEvents(
            User user,
            Calendar calendar,
            DateTime windowStartUtc,
            DateTime windowEndUtc,
            HashSet<string> exchangeIds,
            ISessionContext dbContext,
            CancellationToken cancellationToken)
        {
            if (user == null || calendar == null)
            {
                return;
            }

            // A null set is treated as empty, which makes every stored event with an ExternalId a
            // candidate.
            var knownIds = exchangeIds ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var existing = _eventRepository.GetBySourceAndWindow(
                user.Id,
                calendar.Id,
                EventSourceType.Exchange,
                windowStartUtc,
                windowEndUtc,
                dbContext);

            if (existing == null || existing.Count == 0)
            {
                return;
            }

            // Events without an ExternalId cannot be matched to Exchange and are never deleted
            // here.
            var candidates = existing
                .Where(e => !string.IsNullOrWhiteSpace(e.ExternalId)
                            && !knownIds.Contains(e.ExternalId))
                .ToList();

            if (candidates.Count == 0)
            {
                return;
            }

            using var session = _eventService.CreateSession(
                dbContext,
                default(Storage.Server.Services.Events.NotifyChannels),
                user,
                EventSourceType.Exchange);

            // DeleteMasterEvent takes a Uid and several stored events can share one, so each Uid
            // is sent only once.
            var deletedUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var detail in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(detail.Uid))
                {
                    continue;
                }

                if (deletedUids.Add(detail.Uid))
                {
                    try
                    {
                        // A failed delete is logged as a warning and the remaining candidates are
                        // still processed.
                        _eventService.DeleteMasterEvent(detail.Uid, session);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(
                            ex,
                            "Failed to reconcile removed Exchange event {EventId} (Uid={Uid}) for user {UserId}",
                            detail.Id,
                            detail.Uid,
                            user.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Builds an EventDetail from a loaded appointment: times in UTC, duration in whole
        /// seconds, Uid from the iCal UID with the Exchange id as fallback, then privacy,
        /// participants and optional attachments applied in that order.
        /// </summary>
        private EventDetail MapAppointment(
            Appointment appointment,
            User user,
            Calendar calendar,
            CustomerSetting.ExchangeIntegrationSettings settings,
            CancellationToken cancellationToken)
        {
            var start = NormalizeUtc(appointment.Start);
            var end = NormalizeUtc(appointment.End);
            // The cast drops fractions of a second.
            var duration = (long)(end - start).TotalSeconds;
            if (appointment.IsAllDayEvent)
            {
                // All-day appointments last at least one day; a zero-length range becomes 86400
                // seconds.
                duration = Math.Max(SecondsInDay, (long)(end - start).TotalSeconds);
            }

            // Zero or negative length, such as an end before the start, becomes one minute.
            if (duration <= 0)
            {
                duration = SecondsInMinute;
            }

            // A blank subject gets a placeholder in the user's culture; Location fills both
            // Address and Place.
            var detail = new EventDetail
            {
                CalendarId = calendar.Id,
                OwnerId = user.Id,
                Name = string.IsNullOrWhiteSpace(appointment.Subject)
                    ? CalendarDataTexts.NoSubject(user.Culture)
                    : appointment.Subject,
                Description = appointment.Body?.Text,
                StartDate = start,
                DurationInSeconds = duration,
                Address = appointment.Location,
                Place = appointment.Location,
                ExternalId = appointment.Id?.UniqueId,
                Uid = !string.IsNullOrEmpty(appointment.ICalUid) ? appointment.ICalUid : appointment.Id?.UniqueId,
                IsAllDay = appointment.IsAllDayEvent,
                Sequence = appointment.AppointmentSequenceNumber,
                LastModificationDate = NormalizeUtc(appointment.LastModifiedTime),
                Timestamp = NormalizeUtc(appointment.DateTimeCreated),
                Type = EventRecurringType.None,
                HasMaterials = false,
                HasParticipant = false,
                SourceType = EventSourceType.Exchange
            };

            // Runs after the detail is filled so it can blank fields; MapParticipants runs next
            // and sets the participant lists again.
            ApplyPrivacyPolicy(detail, appointment, settings, user.Culture);

            MapParticipants(detail, appointment, settings);

            if (settings?.ImportAttachments == true)
            {
                MapAttachments(detail, appointment, cancellationToken);
            }

            // All-day events start at midnight of their UTC date and last a whole number of days,
            // at least one. Example: 129600 seconds is 1.5 days, Math.Round gives 2, so 172800;
            // 2.5 days rounds to even and gives 2 days.
            if (detail.IsAllDay == true)
            {
                detail.StartDate = detail.StartDate.Date;
                detail.DurationInSeconds = Math.Max(SecondsInDay, (long)Math.Round(detail.DurationInSeconds / (double)SecondsInDay) * SecondsInDay);
            }

            return detail;
        }

        /// <summary>
        /// Returns active users of the customer with a non-blank email, narrowed to the configured
        /// mailboxes when any are listed; cancellation is checked only on entry.
        /// </summary>
        private IEnumerable<User> LoadUsers(int customerId, CustomerSetting.ExchangeIntegrationSettings settings, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var shortUsers = _userRepository.GetUsersByCustomers(new List<int>
            {
                customerId
            });

            if (shortUsers.Count == 0)
            {
                return Enumerable.Empty<User>();
            }

            // Duplicate ids from the repository are collapsed before the full user load.
            var ids = shortUsers.Select(x => x.Id).Distinct().ToList();
            if (ids.Count == 0)
            {
                return Enumerable.Empty<User>();
            }

            // A null result counts as no users; null entries, inactive users and users without an
            // email are dropped.
            var users = (_userService.GetByIds(ids, true) ?? new List<User>())
                .Where(x => x != null
                            && x.Status == UserStatus.Active
                            && !string.IsNullOrWhiteSpace(x.Email))
                .ToList();

            // When Mailboxes holds entries, only users whose email matches one of them, ignoring
            // case, are kept. Blank entries are ignored, so a list of only blank entries keeps no
            // user.
            if (settings.Mailboxes != null && settings.Mailboxes.Count > 0)
            {
                var mailboxSet = new HashSet<string>(settings.Mailboxes.Where(m => !string.IsNullOrWhiteSpace(m)), StringComparer.OrdinalIgnoreCase);
                users = users.Where(u => mailboxSet.Contains(u.Email)).ToList();
            }

            return users;
        }

        /// <summary>
        /// Finds or creates the user's Exchange calendar, trying in order a Uid with this mailbox's
        /// prefix, any Uid with the plain exch: prefix, then a calendar with the configured name.
        /// The latter two get their Uid rewritten to the mailbox prefix and saved; a new calendar
        /// is saved only when none match.
        /// </summary>
        private Calendar EnsureCalendar(User user, CustomerSetting.ExchangeIntegrationSettings settings, ISessionContext dbContext)
        {
            var desiredName = string.IsNullOrWhiteSpace(settings.CalendarName)
                ? DefaultCalendarName
                : settings.CalendarName;

            // A null repository result counts as no calendars; the owner checks below keep only
            // calendars the user owns.
            var availableCalendars = _calendarRepository.GetByUserIds(new List<long> { user.Id })
                                     ?? new List<Calendar>();
            var mailboxTag = GetCalendarUidPrefix(user.Email);

            var existing = availableCalendars.FirstOrDefault(x =>
                x.OwnerId == user.Id
                && !string.IsNullOrEmpty(x.Uid)
                && x.Uid.StartsWith(mailboxTag, StringComparison.OrdinalIgnoreCase));

            if (existing == null)
            {
                // Any Uid starting with exch: matches here, including one keyed to another
                // mailbox's hash; the match is re-keyed to the current mailbox.
                var legacyExchange = availableCalendars.FirstOrDefault(x =>
                    x.OwnerId == user.Id
                    && !string.IsNullOrEmpty(x.Uid)
                    && x.Uid.StartsWith(ExchangeCalendarUidPrefix, StringComparison.OrdinalIgnoreCase));

                if (legacyExchange != null)
                {
                    // The Guid part of the old Uid is kept where one can be read, so usually only
                    // the prefix changes; the calendar is saved only when the Uid actually
                    // differs.
                    var normalizedLegacyUid = NormalizeCalendarUid(legacyExchange.Uid, mailboxTag);
                    if (!string.Equals(legacyExchange.Uid, normalizedLegacyUid, StringComparison.Ordinal))
                    {
                        legacyExchange.Uid = normalizedLegacyUid;
                        legacyExchange = _calendarService.Save(legacyExchange, user, dbContext);
                    }

                    existing = legacyExchange;
                }
            }

            if (existing == null)
            {
                // The name match ignores case, Uid and calendar type, so a calendar the user made
                // with that name is adopted and re-keyed.
                var byName = availableCalendars.FirstOrDefault(x =>
                    x.OwnerId == user.Id
                    && string.Equals(x.Name, desiredName, StringComparison.OrdinalIgnoreCase));

                if (byName != null)
                {
                    var normalizedUid = NormalizeCalendarUid(byName.Uid, mailboxTag);
                    if (!string.Equals(byName.Uid, normalizedUid, StringComparison.Ordinal))
                    {
                        byName.Uid = normalizedUid;
                        byName = _calendarService.Save(byName, user, dbContext);
                    }

                    existing = byName;
                }
            }

            if (existing != null)
            {
                return existing;
            }

            // The configured name is used for both names, colors fall back to the defaults, and
            // the Uid is the mailbox prefix plus a fresh Guid.
            var calendar = new Calendar
            {
                Name = desiredName,
                ShortName = desiredName,
                Color = string.IsNullOrWhiteSpace(settings.CalendarColor)
                    ? DefaultCalendarColor
                    : settings.CalendarColor,
                BackColor = string.IsNullOrWhiteSpace(settings.CalendarBackgroundColor)
                    ? DefaultBackgroundColor
                    : settings.CalendarBackgroundColor,
                CustomerId = user.CustomerId,
                OwnerId = user.Id,
                Type = CalendarType.Exchange,
                Status = CalendarStatus.Active,
                ViewPeriod = CalendarViewPeriod.Month,
                Uid = NormalizeCalendarUid(null, mailboxTag),
                Timestamp = _clock.UtcNow.UtcDateTime
            };

            return _calendarService.Save(calendar, user, dbContext);
        }

        /// <summary>
        /// Derives a per-mailbox prefix from the trimmed, lower-cased email, so differences in case
        /// or spacing map to the same calendar. Only the first 8 bytes of the SHA-1 digest are
        /// used, giving exch:, 16 hex characters and ::. A blank mailbox hashes the text unknown,
        /// so all such users share one prefix.
        /// </summary>
        private static string GetCalendarUidPrefix(string mailbox)
        {
            var value = string.IsNullOrWhiteSpace(mailbox) ? "unknown" : mailbox.Trim().ToLowerInvariant();
            var digestBytes = SHA1.HashData(Encoding.UTF8.GetBytes(value));
            var compact = Convert.ToHexString(digestBytes.AsSpan(0, 8)).ToLowerInvariant();
            return $"{ExchangeCalendarUidPrefix}{compact}::";
        }

        /// <summary>
        /// The result is always the mailbox prefix followed by a 32-character Guid in N format.
        /// </summary>
        private static string NormalizeCalendarUid(string currentUid, string mailboxPrefix)
        {
            var suffix = ExtractUidSuffix(currentUid);
            return mailboxPrefix + suffix;
        }

        /// <summary>
        /// Picks the Guid to keep: the text after the last :: when it is an N-format Guid, else the
        /// whole Uid when it parses as any Guid format, else a new random Guid. Example: a
        /// hyphenated Guid comes back without hyphens; a blank or unrelated Uid gets a new one.
        /// </summary>
        private static string ExtractUidSuffix(string uid)
        {
            if (string.IsNullOrWhiteSpace(uid))
            {
                return Guid.NewGuid().ToString("N");
            }

            var markerIndex = uid.LastIndexOf("::", StringComparison.Ordinal);
            // At least one character must follow the marker, so a Uid ending in :: falls through
            // to the later checks.
            if (markerIndex >= 0 && markerIndex + 2 < uid.Length)
            {
                var maybeGuid = uid.Substring(markerIndex + 2);
                if (Guid.TryParseExact(maybeGuid, "N", out _))
                {
                    return maybeGuid;
                }
            }

            if (Guid.TryParse(uid, out var parsed))
            {
                return parsed.ToString("N");
            }

            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Returns the full 40-character lower-case hex SHA-1 of the trimmed, lower-cased email;
        /// blank input hashes the text unknown.
        /// </summary>
        private static string MailHash(string email)
        {
            var value = string.IsNullOrWhiteSpace(email) ? "unknown" : email.Trim().ToLowerInvariant();
            var digestBytes = SHA1.HashData(Encoding.UTF8.GetBytes(value));
            var builder = new StringBuilder(digestBytes.Length * 2);
            foreach (var b in digestBytes)
            {
                builder.Append(b.ToString("x2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Properties for the second, batched load: first-class properties plus every field
        /// MapAppointment reads. Attachments are added only when they will be imported, and the
        /// body is requested as plain text.
        /// </summary>
        private static PropertySet BuildPropertySet(CustomerSetting.ExchangeIntegrationSettings settings)
        {
            var properties = new PropertySet(BasePropertySet.FirstClassProperties)
            {
                AppointmentSchema.ICalUid,
                ItemSchema.Body,
                AppointmentSchema.Location,
                ItemSchema.LastModifiedTime,
                AppointmentSchema.AppointmentSequenceNumber,
                ItemSchema.DateTimeCreated,
                AppointmentSchema.Start,
                AppointmentSchema.End,
                AppointmentSchema.RequiredAttendees,
                AppointmentSchema.OptionalAttendees,
                AppointmentSchema.LegacyFreeBusyStatus,
                ItemSchema.Sensitivity
            };

            if (settings?.ImportAttachments == true)
            {
                properties.Add(ItemSchema.Attachments);
            }

            properties.RequestedBodyType = BodyType.Text;
            return properties;
        }

        /// <summary>
        /// A higher sequence always wins and a lower one never does; equal sequences fall back to
        /// modification time. Example: both at sequence 2, stored modified 10:00, mapped 10:05
        /// gives true, equal times give false. A mapped event without a time is never applied; a
        /// stored one without a time is always replaced.
        /// </summary>
        private static bool ShouldUpdate(EventDetail existing, EventDetail mapped)
        {
            if (existing == null || mapped == null)
            {
                return true;
            }

            if (mapped.Sequence > existing.Sequence)
            {
                return true;
            }

            if (mapped.Sequence < existing.Sequence)
            {
                return false;
            }

            var mappedTime = mapped.LastModificationDate;
            var existingTime = existing.LastModificationDate;
            if (mappedTime == null)
            {
                return false;
            }

            if (existingTime == null)
            {
                return true;
            }

            return mappedTime > existingTime;
        }

        /// <summary>
        /// Utc is kept, Local is converted, and Unspecified is relabelled as Utc without shifting,
        /// on the basis that the ExchangeService is created with the UTC time zone.
        /// </summary>
        private static DateTime NormalizeUtc(DateTime dateTime)
        {
            return dateTime.Kind switch
            {
                DateTimeKind.Utc => dateTime,
                DateTimeKind.Local => dateTime.ToUniversalTime(),
                _ => DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)
            };
        }

        /// <summary>
        /// Only appointments marked Private are changed. Full keeps everything; MaskSubject puts a
        /// localized busy text in the name and clears description and location; BusyOnly also
        /// clears participants. A null settings or an unlisted policy leaves the detail as it is.
        /// </summary>
        private static void ApplyPrivacyPolicy(
            EventDetail detail,
            Appointment appointment,
            CustomerSetting.ExchangeIntegrationSettings settings,
            string culture)
        {
            if (detail == null || appointment == null || settings == null)
            {
                return;
            }

            if (appointment.Sensitivity != Sensitivity.Private)
            {
                return;
            }

            switch (settings.PrivacyPolicy)
            {
                case ExchangePrivacyPolicy.Full:
                    break;
                case ExchangePrivacyPolicy.MaskSubject:
                    detail.Name = CalendarDataTexts.Busy(culture);
                    detail.Description = null;
                    detail.Place = null;
                    detail.Address = null;
                    break;
                case ExchangePrivacyPolicy.BusyOnly:
                    detail.Name = CalendarDataTexts.Busy(culture);
                    detail.Description = null;
                    detail.Place = null;
                    detail.Address = null;
                    detail.Participants = new List<EventParticipant>();
                    detail.ParticipantContacts = new List<ShortContact>();
                    detail.HasParticipant = false;
                    break;
            }
        }

        /// <summary>
        /// Builds participants from required then optional attendees, each address once, ignoring
        /// case. Every attendee becomes a ShortContact; only those resolving to a local user with a
        /// ContactId also become read-only EventParticipants. BusyOnly clears the lists for every
        /// appointment, not only private ones.
        /// </summary>
        private void MapParticipants(EventDetail detail, Appointment appointment, CustomerSetting.ExchangeIntegrationSettings settings)
        {
            if (detail == null || appointment == null)
            {
                return;
            }

            if (settings?.PrivacyPolicy == ExchangePrivacyPolicy.BusyOnly)
            {
                detail.HasParticipant = false;
                detail.Participants = new List<EventParticipant>();
                detail.ParticipantContacts = new List<ShortContact>();
                return;
            }

            var participants = new List<EventParticipant>();
            var participantContacts = new List<ShortContact>();
            var processedEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var userCache = new Dictionary<string, User>(StringComparer.OrdinalIgnoreCase);

            void ProcessAttendee(Attendee attendee)
            {
                if (attendee == null)
                {
                    return;
                }

                var email = attendee.Address;
                // Add fails for an address already seen, so an attendee listed as both required
                // and optional is kept once, with the required entry's name.
                if (string.IsNullOrWhiteSpace(email) || !processedEmails.Add(email))
                {
                    return;
                }

                var displayName = string.IsNullOrWhiteSpace(attendee.Name)
                    ? email
                    : attendee.Name;

                // Lookup results are cached per appointment, a null for unknown addresses
                // included.
                if (!userCache.TryGetValue(email, out var user))
                {
                    user = _userService.GetByEmail(email);
                    userCache[email] = user;
                }

                if (user?.ContactId != null)
                {
                    participants.Add(new EventParticipant
                    {
                        EntityId = user.ContactId.Value,
                        EntityType = EntityTypes.User,
                        AccessType = AccessType.Read
                    });
                }

                // Added for every attendee with an address, known or not; UserId stays null when
                // no local user matches.
                participantContacts.Add(new ShortContact
                {
                    Email = email,
                    Name = displayName,
                    UserId = user?.Id
                });
            }

            foreach (var attendee in appointment.RequiredAttendees)
            {
                ProcessAttendee(attendee);
            }

            foreach (var attendee in appointment.OptionalAttendees)
            {
                ProcessAttendee(attendee);
            }

            detail.Participants = participants;
            detail.ParticipantContacts = participantContacts;
            // True whenever any attendee had an address, since each such attendee yields a
            // contact.
            detail.HasParticipant = participants.Count > 0 || participantContacts.Count > 0;
        }

        /// <summary>
        /// Downloads the appointment's file attachments into memory streams on the detail; item
        /// attachments are skipped and files over the size limit are logged and skipped.
        /// </summary>
        private void MapAttachments(EventDetail detail, Appointment appointment, CancellationToken cancellationToken)
        {
            if (detail == null || appointment == null || !appointment.HasAttachments)
            {
                return;
            }

            var attachments = new List<EmailMessageAttachment>();

            foreach (var attachmentItem in appointment.Attachments)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only FileAttachment carries byte content; other kinds, such as item attachments,
                // are left out.
                if (attachmentItem is not FileAttachment fileAttachment)
                {
                    continue;
                }

                if (fileAttachment.Size > AttachmentSizeLimitBytes)
                {
                    _logger.LogWarning(
                        "Skip Exchange attachment {AttachmentName} due to size {Size} bytes",
                        fileAttachment.Name,
                        fileAttachment.Size);
                    continue;
                }

                ExecuteWithRetry(() =>
                {
                    // Loads the attachment from the server, which normally fills Content; the
                    // stream form below serves when Content stays empty.
                    fileAttachment.Load();
                    return true;
                }, cancellationToken);

                Stream stream = null;
                var content = fileAttachment.Content;
                if (content != null && content.Length > 0)
                {
                    // Read-only view over the loaded bytes; it is copied into its own stream
                    // below.
                    stream = new MemoryStream(fileAttachment.Content, writable: false);
                }
                else
                {
                    // Second download straight into a stream, rewound so the copy below reads from
                    // the start.
                    var memory = new MemoryStream();
                    ExecuteWithRetry(() =>
                    {
                        fileAttachment.Load(memory);
                        return true;
                    }, cancellationToken);
                    memory.Position = 0;
                    stream = memory;
                }

                if (stream == null)
                {
                    continue;
                }

                // Each attachment ends up in its own writable MemoryStream at position 0, and its
                // length becomes Size.
                var copied = new MemoryStream();
                stream.CopyTo(copied);
                copied.Position = 0;

                attachments.Add(new EmailMessageAttachment
                {
                    FileName = string.IsNullOrWhiteSpace(fileAttachment.FileName) ? fileAttachment.Name : fileAttachment.FileName,
                    MimeType = fileAttachment.ContentType,
                    Size = copied.Length,
                    Stream = copied
                });
            }

            // Attachments and HasMaterials change only when at least one file was read; otherwise
            // the values set by MapAppointment stay.
            if (attachments.Count > 0)
            {
                detail.Attachments = attachments;
                detail.HasMaterials = true;
            }
        }

        /// <summary>
        /// Runs action up to four times, retrying only ServiceResponseException with a transient
        /// code, TimeoutException, WebException and IOException; any other exception leaves at
        /// once. Each failure blocks for 0.5, 1, 2 or 4 seconds plus or minus jitter, including
        /// after the fourth, before the last exception is thrown. Cancellation during a wait
        /// throws.
        /// </summary>
        private T ExecuteWithRetry<T>(Func<T> action, CancellationToken cancellationToken)
        {
            Exception lastException = null;
            var delaysInSeconds = new[]
            {
                0.5d,
                1d,
                2d,
                4d
            };

            for (var attempt = 0; attempt < delaysInSeconds.Length; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    return action();
                }
                catch (ServiceResponseException ex) when (IsTransient(ex))
                {
                    lastException = ex;
                    var delay = TimeSpan.FromSeconds(ApplyJitter(delaysInSeconds[attempt]));
                    _logger.LogWarning(ex, "Transient Exchange error, retry attempt {Attempt} after {Delay} seconds", attempt + 1, delay.TotalSeconds);
                    Task.Delay(delay, cancellationToken).GetAwaiter().GetResult();
                }
                catch (TimeoutException ex)
                {
                    lastException = ex;
                    var delay = TimeSpan.FromSeconds(ApplyJitter(delaysInSeconds[attempt]));
                    _logger.LogWarning(ex, "Timeout during Exchange operation, retry attempt {Attempt} after {Delay} seconds", attempt + 1, delay.TotalSeconds);
                    Task.Delay(delay, cancellationToken).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (IsNetworkError(ex))
                {
                    lastException = ex;
                    var delay = TimeSpan.FromSeconds(ApplyJitter(delaysInSeconds[attempt]));
                    _logger.LogWarning(ex, "Network error during Exchange operation, retry attempt {Attempt} after {Delay} seconds", attempt + 1, delay.TotalSeconds);
                    Task.Delay(delay, cancellationToken).GetAwaiter().GetResult();
                }
            }

            // Reached only when every attempt failed with a retried error, so lastException holds
            // the last one.
            throw lastException ?? new InvalidOperationException("Exchange operation failed without specific error.");
        }

        /// <summary>
        /// Matches on the error code's name: any code whose text contains ServerBusy,
        /// ServiceUnavailable or TimeoutExpired counts as transient, for example ErrorServerBusy.
        /// </summary>
        private static bool IsTransient(ServiceResponseException exception)
        {
            if (exception == null)
            {
                return false;
            }

            var code = exception.ErrorCode.ToString();
            return code.Contains("ServerBusy", StringComparison.OrdinalIgnoreCase)
                || code.Contains("ServiceUnavailable", StringComparison.OrdinalIgnoreCase)
                || code.Contains("TimeoutExpired", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only these two types, and types derived from them, count as network errors.
        /// </summary>
        private static bool IsNetworkError(Exception exception)
        {
            return exception is WebException || exception is System.IO.IOException;
        }

        /// <summary>
        /// Example: 2 seconds with a draw of 0.75 gives jitter 0.1 and a 2.2-second wait; the
        /// result never drops below 0.1 seconds.
        /// </summary>
        private static double ApplyJitter(double seconds)
        {
            var jitter = Random.Shared.NextDouble() * 0.4 - 0.2; // +-20%
            return Math.Max(0.1, seconds + seconds * jitter);
        }

        /// <summary>
        /// Throws when Url or credentials are blank; otherwise builds a client for the 2010 SP2
        /// schema in UTC with explicit credentials, adding the domain only when one is set.
        /// </summary>
        private static ExchangeService CreateExchangeService(CustomerSetting.ExchangeIntegrationSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings.Url))
            {
                throw new InvalidOperationException("Exchange Url is not configured");
            }

            if (string.IsNullOrWhiteSpace(settings.Username) || string.IsNullOrWhiteSpace(settings.Password))
            {
                throw new InvalidOperationException("Exchange credentials are not configured");
            }

            // An absolute Uri is required, so a relative or malformed Url throws here.
            // HttpTimeoutSeconds is turned into the milliseconds Timeout expects, with 100 seconds
            // when no value is available.
            var service = new ExchangeService(ExchangeVersion.Exchange2010_SP2, TimeZoneInfo.Utc)
            {
                UseDefaultCredentials = false,
                Url = new Uri(settings.Url, UriKind.Absolute),
                Timeout = (settings?.HttpTimeoutSeconds ?? 100) * 1000
            };

            service.Credentials = string.IsNullOrWhiteSpace(settings.Domain)
                ? new WebCredentials(settings.Username, settings.Password)
                : new WebCredentials(settings.Username, settings.Password, settings.Domain);

            return service;
        }

        /// <summary>
        /// With AllowSelfSignedCertificates on, replaces the process-wide ServicePointManager
        /// callback and returns a scope that restores the earlier one on Dispose; otherwise changes
        /// nothing and returns an inert scope. While installed, the callback handles certificate
        /// checks for every HttpWebRequest in the process.
        /// </summary>
        private static IDisposable ConfigureCertificateValidation(ExchangeService service, CustomerSetting.ExchangeIntegrationSettings settings)
        {
            ArgumentNullException.ThrowIfNull(service);

            if (settings?.AllowSelfSignedCertificates == true)
            {
                var expectedHost = service.Url.Host;
                var previous = ServicePointManager.ServerCertificateValidationCallback;
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                {
                    // Certificates without errors are passed to any earlier callback, or accepted
                    // when there is none.
                    if (errors == SslPolicyErrors.None)
                    {
                        return previous?.Invoke(sender, certificate, chain, errors) ?? true;
                    }

                    // Certificates with errors are accepted for requests to the configured
                    // Exchange host; any other host is left to the earlier callback, or rejected
                    // when there is none.
                    if (sender is HttpWebRequest request &&
                        string.Equals(request.RequestUri.Host, expectedHost, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    return previous?.Invoke(sender, certificate, chain, errors) ?? false;
                };

                return CertificateValidationScope.Activate(previous);
            }

            return CertificateValidationScope.None;
        }

        /// <summary>
        /// Enabled means settings exist, IsEnabled is set, and Url, Username and Password are all
        /// non-blank; Domain is optional.
        /// </summary>
        private static bool IsEnabled(CustomerSetting.ExchangeIntegrationSettings settings)
        {
            if (settings == null)
            {
                return false;
            }

            if (!settings.IsEnabled)
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(settings.Url) || string.IsNullOrWhiteSpace(settings.Username) || string.IsNullOrWhiteSpace(settings.Password))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Restores the saved callback at most once; an inactive scope never touches the global
        /// callback.
        /// </summary>
        private sealed class CertificateValidationScope : IDisposable
        {
            private readonly RemoteCertificateValidationCallback _previous;
            private readonly bool _isActive;
            private bool _disposed;

            private CertificateValidationScope(RemoteCertificateValidationCallback previous, bool isActive)
            {
                _previous = previous;
                _isActive = isActive;
            }

            public static CertificateValidationScope Activate(RemoteCertificateValidationCallback previous)
            {
                return new CertificateValidationScope(previous, true);
            }

            /// <summary>
            /// Shared inactive instance; since _isActive is false its Dispose does nothing, so one
            /// object can be handed to every caller.
            /// </summary>
            public static CertificateValidationScope None { get; } = new(null, false);

            public void Dispose()
            {
                if (!_isActive || _disposed)
                {
                    return;
                }

                // Puts back the callback captured at activation, replacing whatever is installed
                // at this moment.
                ServicePointManager.ServerCertificateValidationCallback = _previous;
                _disposed = true;
            }
        }
    }
}
