/*
 * Manages calendars and their events for users: creating, saving, sharing, listing, clearing and
 * deleting calendars, deciding each user's access, and serving time zones from in-memory caches.
 * Access checks go through HasRightsCalendar or GetAccessType. These combine ownership, a
 * free/busy setting read once at construction, and the access rights service. Clearing a calendar
 * first notifies people about upcoming events: the owner either cancels events they organize or
 * registers a decline on events others organize. Only then are materials, access rights and events
 * removed. Most public methods open their own session from the session provider, while private
 * helpers reuse the caller's context.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using DevGroup.iCalendar;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Files;
using Storage.Server.Services.Projects;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Emails;
using Storage.Server.Common;
using Storage.Server.Common.Consts;

namespace Storage.Server.Services.Impl.Events
{
    /// <summary>
    /// Time zone caches live on the instance, except the tzid lookup, which is static and so shared
    /// by every instance in the process.
    /// </summary>
    public sealed class CalendarService : ICalendarService
    {
        private readonly IEventRepository _eventRepository;
        private readonly IEventAttendingRepository _attendingRepository;
        private readonly IUserService _userService;
        private readonly IFileService _fileService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserActionService _userActionService;
        private readonly ICalendarRepository _calendarRepository;
        private readonly IAccessRightsService _accessRightsService;
        /// <summary>
        /// Keyed by time zone id. GetTimeZones fills it for every zone it prepares, so a later
        /// GetTimeZonesById call can be answered without the repository.
        /// </summary>
        private readonly Cache<long, CalendarTimeZone> _timezonesCache;
        /// <summary>
        /// Holds the whole time zone list under the single key "timezones".
        /// </summary>
        private readonly Cache<string, List<CalendarTimeZone>> _timezonesListCache;
        private readonly ISessionProvider _sessionProvider;
        /// <summary>
        /// True only when the default FreeBusyForAll setting parses as a boolean true. It lets any
        /// user read non-private calendars in HasRightsCalendar and GetAccessType.
        /// </summary>
        private readonly bool _freeBusyForAll;
        private readonly ISingleRmqBus _singleBus;
        private readonly ICalendarEventNotificationDispatcher _calendarEventNotificationDispatcher;
        private readonly IUserEmailRepository _userEmailRepository;
        /// <summary>
        /// Filled lazily by GetUtcTimeZone and kept for the life of the instance.
        /// </summary>
        private CalendarTimeZone _utcTimeZone;
        /// <summary>
        /// Maps a UTC offset in minutes to the first tzid DavHelper returns for it. It is a
        /// concurrent dictionary because GetTimeZones writes to it from Parallel.ForEach threads.
        /// </summary>
        private static readonly ConcurrentDictionary<int, string> _tzIdCache = new();

        public CalendarService(
            IEventRepository eventRepository,
            IEventAttendingRepository attendingRepository,
            IUserService userService,
            IFileService fileService,
            IMessageSettingsService messageSettingsService,
            IUserActionService userActionService,
            ICalendarRepository calendarRepository,
            IAccessRightsService accessRightsService,
            ISessionProvider sessionProvider,
            ISingleRmqBus singleBus,
            ICalendarEventNotificationDispatcher calendarEventNotificationDispatcher,
            IUserEmailRepository userEmailRepository)
        {
            _eventRepository = eventRepository;
            _attendingRepository = attendingRepository;
            _userService = userService;
            _fileService = fileService;
            _messageSettingsService = messageSettingsService;
            _userActionService = userActionService;
            _calendarRepository = calendarRepository;
            _accessRightsService = accessRightsService;
            _sessionProvider = sessionProvider;
            _singleBus = singleBus;
            _calendarEventNotificationDispatcher = calendarEventNotificationDispatcher;
            _userEmailRepository = userEmailRepository;

            // The constructor's lifetimes are per-cache defaults. SetValue calls can pass their
            // own lifetime, as GetTimeZones does.
            _timezonesCache = new Cache<long, CalendarTimeZone>(30 * 60); // 30 minutes
            _timezonesListCache = new Cache<string, List<CalendarTimeZone>>(10 * 60); // 10 minutes
            // The setting is read once here, so a change to it takes effect only when a new
            // instance is built. A missing or unparsable value leaves the flag false.
            var freeBusyForAll = _messageSettingsService.GetDefault(MessageKeys.FreeBusyForAll);
            if (freeBusyForAll != null)
            {
                _freeBusyForAll = false;
                if (bool.TryParse(freeBusyForAll, out var freeBusyForAllFlag))
                {
                    _freeBusyForAll = freeBusyForAllFlag;
                }
            }
        }


        /// <summary>
        /// Loads the calendar in a fresh session and throws NotFound when the id does not exist,
        /// instead of returning false.
        /// </summary>
        public bool HasRightsCalendar(long calendarId, User user, AccessType accessType)
        {
            using (var dbContext = _sessionProvider.Get())
            {
                var calendar = _calendarRepository.Get(calendarId, dbContext);
                if (calendar == null)
                    throw new ApiException(ApiStatusCode.NotFound, $"Calendar not found {calendarId}");
                return HasRightsCalendar(calendar, user, accessType, dbContext);
            }
        }

        /// <summary>
        /// Checks in order: the owner always has every right; a Read request passes when
        /// free/busy-for-all is on and the calendar is not private; everything else is decided by
        /// the access rights service for the Calendar entity type.
        /// </summary>
        public bool HasRightsCalendar(Contracts.Entities.Calendar.Calendar calendar, User user, AccessType accessType, ISessionContext dbContext)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            ArgumentNullException.ThrowIfNull(calendar, nameof(calendar));

            if (calendar.OwnerId == user.Id)
                return true;
            // IsPrivate is compared with false explicitly, so a calendar passes here only when
            // IsPrivate is exactly false.
            if (accessType == AccessType.Read && _freeBusyForAll && calendar.IsPrivate == false)
                return true;

            return _accessRightsService.HasRights(calendar.Id, user,
                EntityTypes.Calendar, accessType);
        }

        /// <summary>
        /// Returns the cached list when present; otherwise it loads zones and prepares them in
        /// parallel. Entries are mutated in place, so the cached objects are the same ones handed
        /// to callers and put into the per-id cache.
        /// </summary>
        public List<CalendarTimeZone> GetTimeZones()
        {
            var cacheList = _timezonesListCache["timezones"];
            if (cacheList != null)
                return cacheList;

            var list = _calendarRepository.GetTimeZones();
            Parallel.ForEach(list, timeZone =>
            {
                // Entries with a non-zero Version are cached and returned as loaded, without
                // offset or tzid derivation.
                if (timeZone.Version != 0)
                    return;
                // The offset text is parsed with invariant culture. For example "03:00" gives 3
                // hours, so UtcOffsetMinutes becomes 180, and "-05:30" gives -330. When parsing
                // fails, UtcOffsetMinutes keeps whatever value it already had.
                if (TimeSpan.TryParse(timeZone.UtcOffset, CultureInfo.InvariantCulture, out var offset))
                {
                    timeZone.UtcOffsetMinutes = (int)offset.TotalMinutes;
                }

                // Zones sharing an offset share one tzid. The first zone computed for 180 minutes
                // fixes the name used for every later zone at +03:00.
                timeZone.TzIdName = _tzIdCache.GetOrAdd(timeZone.UtcOffsetMinutes, m => DavHelper.GetTzidByOffset(m).FirstOrDefault());
                _timezonesCache[timeZone.Id] = timeZone;
            });
            _timezonesListCache.SetValue("timezones", list, 12 * 60);
            return list;
        }

        /// <summary>
        /// Cache-aside lookup. A repository result is cached even when it is null, under the
        /// cache's default lifetime.
        /// </summary>
        public CalendarTimeZone GetTimeZonesById(long id)
        {
            if (_timezonesCache.TryGetValue(id, out var timeZone))
                return timeZone;

            var timeZoneRepo = _calendarRepository.GetTimeZonesById(id);
            _timezonesCache.SetValue(id, timeZoneRepo);
            return timeZoneRepo;
        }

        /// <summary>
        /// The calendar must be among the user's available calendars, or NotFound is thrown. A user
        /// with Delete rights empties it through Clear, which also needs Write rights and throws
        /// otherwise. The row is then removed unless it is a Main calendar, which survives empty. A
        /// user without Delete rights only gets the status set to Deleted through UpdateStatus with
        /// their user, leaving the calendar and its events intact.
        /// </summary>
        public void DeleteCalendar(long id, User user)
        {
            using (var dbContext = _sessionProvider.Get())
            {
                if (GetAvailableCalendars(user).TryGetValue(id, out var calendar))
                {
                    if (HasRightsCalendar(calendar, user, AccessType.Delete, dbContext))
                    {
                        Clear(calendar, user);
                        if (calendar.Type != CalendarType.Main)
                            _calendarRepository.Delete(id);
                    }
                    else
                    {
                        _calendarRepository.UpdateStatus(new List<long> { id }, user,
                            CalendarStatus.Deleted);
                    }
                }
                else
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Calendar not found {id}");
                }
            }
        }

        /// <summary>
        /// The order of steps matters. The rights check comes first, and the user action is logged
        /// before anything is removed. Notifications and declines are handled while events,
        /// participants and attendings still exist. Only afterwards are material files, event
        /// access rights and the events themselves deleted.
        /// </summary>
        public void Clear(Contracts.Entities.Calendar.Calendar calendar, User user)
        {
            using (var dbContext = _sessionProvider.Get())
            {
                if (!HasRightsCalendar(calendar, user, AccessType.Write, dbContext))
                    throw new ApiException(ApiStatusCode.NotAcceptable, "User does not has rights to write into this calendar");

                _userActionService.Save(new List<UserActionData>
                    {
                        new()
                        {
                            Date = DateTime.UtcNow,
                            Description = $"Calendar deleted by user {user.Login}",
                            EntityType = EntityTypes.Calendar,
                            EntityId = calendar.Id,
                            UserId = user.Id,
                            Type = UserActionType.DeleteCalendar,
                            CustomerId = user.CustomerId,
                            Obj = new DeleteCalendarUserActionJson
                            {
                                Id = calendar.Id,
                                Name = calendar.Name,
                                ShortName = calendar.ShortName,
                                Context = user.ApiContext
                            }
                        }
                    });

                var events = _eventRepository.GetEvents(new EventDataRequest { CalendarIds = new List<long> { calendar.Id } }, dbContext);
                // The current user is reused when they own the calendar; otherwise the owner is
                // loaded. Notifications are skipped when the owner or their contact id cannot be
                // resolved.
                var owner = calendar.OwnerId == user.Id ? user : _userService.Get(calendar.OwnerId, false);
                var ownerContactId = owner?.ContactId;

                if (ownerContactId.HasValue && events != null)
                {
                    // Occurrence records are folded into their base events, and only base events
                    // with a future occurrence are acted on. The owner cancels events they
                    // organize for the other participants. For events organized by someone else, a
                    // decline is recorded for the owner.
                    var baseEvents = CollectBaseEvents(events, dbContext);
                    var nowUtc = DateTime.UtcNow;
                    foreach (var baseEvent in GetUpcomingBaseEvents(baseEvents.Values, nowUtc))
                    {
                        if (baseEvent.OrganizerId.HasValue && baseEvent.OrganizerId.Value == ownerContactId.Value)
                        {
                            NotifyParticipantsAboutClearedOrganizerEvent(baseEvent, owner, ownerContactId.Value, dbContext);
                        }
                        else
                        {
                            RegisterOwnerDeclineForClearedEvent(baseEvent, owner, ownerContactId.Value, dbContext);
                        }
                    }
                }

                foreach (var eventObj in events)
                {
                    // Material files are looked up only for events flagged with materials, and
                    // each non-empty set is deleted through the file service.
                    if (eventObj.HasMaterials)
                    {
                        var materials = _eventRepository.GetMaterials(eventObj.Id, dbContext);
                        if (materials.FastAny())
                            _fileService.Delete(materials, true);
                    }
                }

                // Access rights for the cleared events are removed before the repository clears
                // the calendar's events.
                var eventIds = events.Select(x => x.Id).ToList();
                _accessRightsService.DeleteEntityAccessRights(EntityTypes.Event, eventIds);
                _eventRepository.ClearCalendar(calendar.Id, dbContext);
            }
        }

        /// <summary>
        /// Only the first calendar id and the first user id in the request are used. A first user
        /// id of 0 gives BadRequest, and an unknown user gives NotFound. Save runs only when that
        /// user has no settings for the calendar, so sharing again with the same user saves
        /// nothing.
        /// </summary>
        public void ShareEntity(ShareEntityRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            using (var dbContext = _sessionProvider.Get())
            {
                var shareUserIds = request.UserIds;
                if (request.Ids.FastAny() && shareUserIds.FastAny())
                {
                    var calendarId = request.Ids.FirstOrDefault();
                    var calendar = _calendarRepository.Get(calendarId, dbContext);
                    var userIdToShare = request.UserIds.FirstOrDefault();
                    if (userIdToShare == 0)
                        throw new ApiException(ApiStatusCode.BadRequest, "No user ids in request");
                    var userToShare = _userService.Get(userIdToShare, false);
                    if (userToShare == null)
                        throw new ApiException(ApiStatusCode.NotFound, $"User id not found: {userIdToShare}");
                    var calendarSettings = _calendarRepository.GetSettings(calendarId, userToShare);
                    if (calendarSettings == null)
                        Save(calendar, userToShare, dbContext);
                }
            }
        }

        public Contracts.Entities.Calendar.Calendar Get(string uid)
        {
            return _calendarRepository.Get(uid);
        }

        /// <summary>
        /// Returns the user's calendars keyed by id, with two in-memory adjustments. A Main
        /// calendar owned by someone else is retyped ForeignMain, and stored JSON settings are
        /// deserialized into SettingsContainer. If the repository returns an id twice, the later
        /// entry wins.
        /// </summary>
        public Dictionary<long, Contracts.Entities.Calendar.Calendar> GetAvailableCalendars(User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            var calendars = _calendarRepository.Get(user);
            var allowedCalendars = new Dictionary<long, Contracts.Entities.Calendar.Calendar>(calendars.Count);
            foreach (var calendar in calendars)
            {
                if (calendar.Type == CalendarType.Main)
                {
                    if (calendar.OwnerId != user.Id)
                        calendar.Type = CalendarType.ForeignMain;
                }

                if (!string.IsNullOrEmpty(calendar.Json))
                    calendar.SettingsContainer = JsonConvert.DeserializeObject<CalendarSettingsContainer>(calendar.Json);
                allowedCalendars[calendar.Id] = calendar;
            }

            return allowedCalendars;
        }

        /// <summary>
        /// Saves on behalf of the user. CustomerId is defaulted from the user when 0, and OwnerId
        /// is always set to the user. For an existing calendar, the stored copy and its settings
        /// are read before the repository save. That lets the published message carry both the old
        /// and the new default event notifications.
        /// </summary>
        public Contracts.Entities.Calendar.Calendar Save(Contracts.Entities.Calendar.Calendar calendar, User user, ISessionContext context)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            ArgumentNullException.ThrowIfNull(calendar, nameof(calendar));

            if (calendar.CustomerId == 0)
                calendar.CustomerId = user.CustomerId;

            calendar.OwnerId = user.Id;
            Contracts.Entities.Calendar.Calendar stored = null;
            if (calendar.Id != 0)
            {
                stored = _calendarRepository.Get(user).FirstOrDefault(c => c.Id == calendar.Id);
                if (stored != null && !string.IsNullOrEmpty(stored.Json))
                    stored.SettingsContainer = JsonConvert.DeserializeObject<CalendarSettingsContainer>(stored.Json);
            }

            if (calendar.Type == CalendarType.ForeignMain || calendar.Type == CalendarType.Main)
            {
                if (calendar.OwnerId != user.Id)
                {
                    var name = user.Contact.GetShortName();
                    calendar.Name = name;
                    calendar.ShortName = name;
                }
            }

            // A short name over 50 characters is replaced by the result of GenerateKey. A name of
            // 50 characters or fewer, or a blank one, is kept as given.
            if (!string.IsNullOrWhiteSpace(calendar.ShortName) && calendar.ShortName.Length > 50)
            {
                calendar.ShortName = calendar.ShortName.GenerateKey();
            }

            // SettingsContainer is the source of truth for the JSON column, so any stale Json
            // value on the incoming object is overwritten.
            calendar.Json = JsonConvert.SerializeObject(calendar.SettingsContainer);
            calendar = _calendarRepository.Save(calendar, context);
            // When the repository result carries no Uid, it is reloaded by id. The CalDAV URL is
            // then built from the API URL setting and that Uid.
            if (string.IsNullOrEmpty(calendar.Uid))
                calendar.Uid = _calendarRepository.Get(calendar.Id, null).Uid;
            calendar.Url =
                $"{_messageSettingsService.GetByKey(MessageKeys.ApiUrl)}/v1/caldav/{calendar.Uid}";
            // A processing message is published only when the new settings define default event
            // notifications. The old value is null for new calendars or when nothing was stored.
            if (calendar.SettingsContainer?.DefaultEventNotifications != null)
                _singleBus.Publish(new StartProcessingMassEventNotificationsMessage(calendar.Id, stored?.SettingsContainer?.DefaultEventNotifications, calendar.SettingsContainer?.DefaultEventNotifications, user.Id));
            return calendar;
        }

        /// <summary>
        /// Builds the calendar list the user sees. A Main calendar is created first when none of
        /// the available calendars is of type Main. Rights for all calendars are fetched in one
        /// call, and each calendar's Uid is backfilled when empty. The default mailbox is resolved
        /// once per owner.
        /// </summary>
        public List<CalendarModel> GetCalendars(User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            using (var dbContext = _sessionProvider.Get())
            {
                var availableCalendars = GetAvailableCalendars(user);
                if (availableCalendars.Values.All(x => x.Type != CalendarType.Main))
                {
                    var calendar = AddMainCalendar(user, dbContext);
                    availableCalendars.Add(calendar.Id, calendar);
                }

                var calendarAccessRights = _accessRightsService.GetRights(availableCalendars.Keys.ToList(), user, EntityTypes.Calendar, AccessType.Deny);
                // A per-call cache of the mailbox chosen for each owner. A lookup miss yields a
                // default tuple with OwnerId 0, which is what the check below treats as not yet
                // resolved.
                var defaultMailboxCache = new List<(long OwnerId, long? MailboxId)>();
                var calendars = new List<CalendarModel>();
                foreach (var calendar in availableCalendars.Values)
                {
                    var accessType = AccessType.Read;
                    if (calendar.OwnerId == user.Id)
                    {
                        accessType = AccessType.Owner;
                    }
                    else
                    {
                        if (calendarAccessRights.TryGetValue(calendar.Id, out var acc))
                            accessType = acc.Type;
                    }

                    // Rights are read from Deny, the lowest, up, and a calendar whose right is Deny
                    // is left out. Owners always get Owner, and calendars without a rights entry
                    // default to Read.
                    if (accessType == AccessType.Deny)
                        continue;
                    
                    // Calendars stored without a Uid get a new GUID, which is persisted right away
                    // so the CalDAV URL below stays stable across calls.
                    if (string.IsNullOrEmpty(calendar.Uid))
                    {
                        calendar.Uid = Guid.NewGuid().ToString();
                        _calendarRepository.UpdateUid(calendar.Id, calendar.Uid);
                    }

                    var cached = defaultMailboxCache.FirstOrDefault(x => x.OwnerId == calendar.OwnerId);
                    if (cached.OwnerId == 0)
                    {
                        long? defaultMailboxId = null;
                        // Mailboxes are ordered by Id so the fallback is deterministic. The one
                        // whose normalized address matches the current user's normalized email,
                        // ignoring case, is preferred; otherwise the lowest Id is used. For
                        // example, with mailboxes 3 (a@x) and 7 (b@x), a user whose email is B@x
                        // gets 7, while any other user gets 3. An owner with no mailboxes yields
                        // null.
                        var ownerMailboxes = _userEmailRepository
                            .GetByUserId(calendar.OwnerId)
                            .OrderBy(x => x.Id)
                            .ToList();
                        if (ownerMailboxes.Count > 0)
                        {
                            var currentUserAddress = AddressTools.NormalizeFromAddress(user.Email);
                            if (!string.IsNullOrEmpty(currentUserAddress))
                            {
                                foreach (var mailbox in ownerMailboxes)
                                {
                                    if (!string.Equals(
                                            AddressTools.NormalizeFromAddress(mailbox.Email),
                                            currentUserAddress,
                                            StringComparison.OrdinalIgnoreCase))
                                        continue;
                                    defaultMailboxId = mailbox.Id;
                                    break;
                                }
                            }

                            defaultMailboxId ??= ownerMailboxes[0].Id;
                        }

                        // The result is stored even when null, so owners without mailboxes are
                        // queried only once per call.
                        cached = (calendar.OwnerId, defaultMailboxId);
                        defaultMailboxCache.Add(cached);
                    }

                    calendars.Add(new CalendarModel
                    {
                        Id = calendar.Id,
                        Name = calendar.Name,
                        ShortName = calendar.ShortName,
                        ImageId = calendar.ImageId,
                        Color = calendar.Color,
                        BackColor = calendar.BackColor,
                        CustomerId = calendar.CustomerId,
                        OwnerId = calendar.OwnerId,
                        Type = calendar.Type,
                        Status = calendar.Status,
                        AccessType = accessType,
                        Uid = calendar.Uid,
                        Url = $"{_messageSettingsService.GetByKey(MessageKeys.ApiUrl)}/v1/caldav/{calendar.Uid}",
                        ViewPeriod = calendar.ViewPeriod,
                        TimezoneId = calendar.TimezoneId,
                        SettingsContainer = calendar.SettingsContainer,
                        MailboxId = cached.MailboxId
                    });
                }

                return calendars;
            }
        }

        /// <summary>
        /// Builds an active Main calendar named after the user's contact full name, with a light
        /// blue color and a month view. It saves through Save, so the owner and customer come from
        /// the user, and the object that was passed in is returned.
        /// </summary>
        public Contracts.Entities.Calendar.Calendar AddMainCalendar(User currentUser, ISessionContext context)
        {
            ArgumentNullException.ThrowIfNull(currentUser, nameof(currentUser));
            var currentContact = currentUser.Contact;
            var calendar = new Contracts.Entities.Calendar.Calendar
            {
                CustomerId = currentUser.CustomerId,
                Name = currentContact.FullName,
                ShortName = currentContact.FullName,
                OwnerId = currentUser.Id,
                Color = "#74C0FC",
                Type = CalendarType.Main,
                Status = CalendarStatus.Active,
                BackColor = "#74C0FC",
                ViewPeriod = CalendarViewPeriod.Month
            };

            Save(calendar, currentUser, context);
            return calendar;
        }

        /// <summary>
        /// Updates the view period of every calendar of the user in one repository call, storing
        /// the enum as its integer value.
        /// </summary>
        public void UpdateAllCalendarsViewPeriod(User user, CalendarViewPeriod viewPeriod)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            _calendarRepository.UpdateAllViewPeriods(user.Id, (int)viewPeriod);
        }

        /// <summary>
        /// Falls back to creating the Main calendar, so a user without one gets it on first
        /// request.
        /// </summary>
        public Contracts.Entities.Calendar.Calendar GetMain(User user, ISessionContext dbContext)
        {
            return _calendarRepository.GetMain(user, dbContext) ?? AddMainCalendar(user, dbContext);
        }

        public List<Contracts.Entities.Calendar.Calendar> GetByIds(IEnumerable<long> ids)
        {
            return _calendarRepository.Get(ids.ToList());
        }

        /// <summary>
        /// Looks the zone up by the name "Etc/UTC" once. A null result is not cached, so the
        /// repository is queried again on the next call.
        /// </summary>
        public CalendarTimeZone GetUtcTimeZone()
        {
            if (_utcTimeZone != null)
                return _utcTimeZone;

            _utcTimeZone = _calendarRepository.GetTimeZoneByName("Etc/UTC");
            return _utcTimeZone;
        }

        /// <summary>
        /// Resolves the effective access in order. The owner gets Owner. An explicit right that has
        /// access and is at least Read returns its own type. Free/busy-for-all on a non-private
        /// calendar gives Read. Anything else is Deny.
        /// </summary>
        public AccessType GetAccessType(Contracts.Entities.Calendar.Calendar calendar, User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            ArgumentNullException.ThrowIfNull(calendar, nameof(calendar));

            if (calendar.OwnerId == user.Id)
                return AccessType.Owner;

            var rights = _accessRightsService.GetRights(new List<long> { calendar.Id }, user, EntityTypes.Calendar, AccessType.Read);
            if (rights.TryGetValue(calendar.Id, out var access) && access != null && access.HasAccess && access.Type >= AccessType.Read)
                return access.Type;

            if (_freeBusyForAll && calendar.IsPrivate == false)
                return AccessType.Read;

            // No access: Deny, below Read (None is Read).
            return AccessType.Deny;
        }

        /// <summary>
        /// Returns base events keyed by id. Entries with an OriginalId above 0 are occurrences and
        /// are replaced by their base event. Bases not in the input are loaded in one repository
        /// call. For example, for input [occurrence of 10, event 10, occurrence of 20], missingIds
        /// becomes {10, 20}. Event 10 is found later in the same pass, so only 20 is loaded. Null
        /// input gives an empty dictionary, and null items are skipped.
        /// </summary>
        private Dictionary<long, Contracts.Events.EventDetail> CollectBaseEvents(IEnumerable<Contracts.Events.EventDetail> events, ISessionContext dbContext)
        {
            var baseEvents = new Dictionary<long, Contracts.Events.EventDetail>();
            if (events == null)
                return baseEvents;

            var missingIds = new HashSet<long>();
            foreach (var item in events)
            {
                if (item == null)
                    continue;

                if (item.OriginalId > 0)
                {
                    if (!baseEvents.ContainsKey(item.OriginalId))
                        missingIds.Add(item.OriginalId);
                    continue;
                }

                baseEvents[item.Id] = item;
            }

            if (missingIds.Count > 0)
            {
                // Ids are filtered again because a base event can appear in the input after one of
                // its occurrences.
                var idsToLoad = missingIds.Where(id => !baseEvents.ContainsKey(id)).ToList();
                if (idsToLoad.Count > 0)
                {
                    var loaded = _eventRepository.GetEvents(new EventDataRequest { EventIds = idsToLoad }, dbContext);
                    if (loaded != null)
                    {
                        foreach (var item in loaded)
                        {
                            baseEvents[item.Id] = item;
                        }
                    }
                }
            }

            return baseEvents;
        }

        /// <summary>
        /// A lazy iterator, so the upcoming test runs as Clear enumerates it.
        /// </summary>
        private IEnumerable<Contracts.Events.EventDetail> GetUpcomingBaseEvents(IEnumerable<Contracts.Events.EventDetail> events, DateTime nowUtc)
        {
            if (events == null)
                yield break;

            foreach (var item in events)
            {
                if (HasUpcomingOccurrences(item, nowUtc))
                    yield return item;
            }
        }

        /// <summary>
        /// Decides whether an event still has an occurrence at or after nowUtc. A single event
        /// compares its start date. A recurring event without recurrence data counts as past. A set
        /// end date is compared directly. A count-limited series is expanded to its last
        /// occurrence, and a series with neither end date nor count counts as upcoming.
        /// </summary>
        private bool HasUpcomingOccurrences(Contracts.Events.EventDetail eventDetail, DateTime nowUtc)
        {
            if (eventDetail == null)
                return false;

            if (eventDetail.Type == EventRecurringType.None)
                return eventDetail.StartDate >= nowUtc;

            if (eventDetail.Recurring == null)
                return false;

            if (eventDetail.Recurring.EndDate.HasValue)
                return eventDetail.Recurring.EndDate.Value >= nowUtc;

            if (eventDetail.Recurring.Count.HasValue)
            {
                DateTime? lastOccurrence = null;
                var timeZone = ResolveEventTimeZone(eventDetail);
                // Every occurrence from the start up to RecurrenceIterator.MaxDate is walked, and
                // only the last one seen is kept. A series producing no occurrences returns false.
                RecurrenceIterator.Iterate(eventDetail, timeZone, eventDetail.StartDate, RecurrenceIterator.MaxDate, occurrence =>
                {
                    lastOccurrence = occurrence;
                });
                return lastOccurrence.HasValue && lastOccurrence.Value >= nowUtc;
            }

            // no end date and no count - considered infinite
            return true;
        }

        /// <summary>
        /// The event's own time zone takes precedence over its calendar's. With neither set it
        /// returns null and the recurrence is expanded without a zone.
        /// </summary>
        private CalendarTimeZone ResolveEventTimeZone(Contracts.Events.EventDetail eventDetail)
        {
            var timeZoneId = eventDetail?.TimeZoneId ?? eventDetail?.CalendarTimeZoneId;
            if (!timeZoneId.HasValue)
                return null;

            return GetTimeZonesById(timeZoneId.Value);
        }

        /// <summary>
        /// Sends a cancellation to the contact participants of an event the calendar owner
        /// organizes. The owner is excluded, each contact is counted once, and contacts who already
        /// declined (NotVisit) are skipped. Nothing is sent when no one is left.
        /// </summary>
        private void NotifyParticipantsAboutClearedOrganizerEvent(Contracts.Events.EventDetail baseEventDetail, User calendarOwner,
            long ownerContactId, ISessionContext dbContext)
        {
            if (baseEventDetail == null || !baseEventDetail.HasParticipant)
                return;

            var participants = _eventRepository.GetParticipants(baseEventDetail.Id, dbContext);
            if (participants == null || participants.Count == 0)
                return;

            // Attendings are read with a null contact argument, unlike the owner-specific lookup
            // in RegisterOwnerDeclineForClearedEvent, and only NotVisit entries are kept. A null
            // result is treated as no declines.
            var declinedContactIds = _attendingRepository.GetByEvents(new List<long> { baseEventDetail.Id }, null, dbContext)
                ?.Where(a => a.Type == AttendingType.NotVisit)
                .Select(a => a.ContactId)
                .ToHashSet();
            declinedContactIds ??= new HashSet<long>();

            var seen = new HashSet<long>();
            var eligible = new List<EventParticipant>();
            foreach (var participant in participants)
            {
                if (participant.EntityType != EntityTypes.Contact)
                    continue;
                if (participant.EntityId == ownerContactId)
                    continue;
                if (!seen.Add(participant.EntityId))
                    continue;
                if (declinedContactIds.Contains(participant.EntityId))
                    continue;
                eligible.Add(participant);
            }

            if (eligible.Count > 0)
                _calendarEventNotificationDispatcher.SendCancellation(baseEventDetail, eligible, calendarOwner, dbContext);
        }

        /// <summary>
        /// Records the owner's decline on an event organized by someone else. It acts only when the
        /// owner is a contact participant or already has attendings on the event. A reaction
        /// notification is published only when the saved attendance actually changed.
        /// </summary>
        private void RegisterOwnerDeclineForClearedEvent(Contracts.Events.EventDetail baseEventDetail, User calendarOwner,
            long ownerContactId, ISessionContext dbContext)
        {
            if (baseEventDetail == null || !baseEventDetail.OrganizerId.HasValue)
                return;
            if (baseEventDetail.OrganizerId.Value == ownerContactId)
                return;

            List<EventParticipant> participants = null;
            if (baseEventDetail.HasParticipant)
                participants = _eventRepository.GetParticipants(baseEventDetail.Id, dbContext);

            var ownerIsParticipant = participants?.Any(p => p.EntityType == EntityTypes.Contact &&
                                                           p.EntityId == ownerContactId) ?? false;

            var attendings = _attendingRepository.GetByEvents(new List<long> { baseEventDetail.Id }, ownerContactId, dbContext)
                             ?? new List<EventAttending>();

            if (!ownerIsParticipant && attendings.Count == 0)
                return;

            var updated = SaveDeclineParticipation(baseEventDetail, calendarOwner, attendings, dbContext);
            if (!updated)
                return;

            PublishDeclineNotification(baseEventDetail, ownerContactId, calendarOwner, dbContext);
        }

        /// <summary>
        /// Returns true when a decline was written. Nothing is written for an owner without a
        /// contact, for an event without an organizer, or for an event the owner organizes.
        /// </summary>
        private bool SaveDeclineParticipation(Contracts.Events.EventDetail eventDetail, User calendarOwner,
            List<EventAttending> existingAttendings, ISessionContext dbContext)
        {
            if (!calendarOwner.ContactId.HasValue)
                return false;

            if (!eventDetail.OrganizerId.HasValue || eventDetail.OrganizerId.Value == calendarOwner.ContactId.Value)
                return false;

            var contactId = calendarOwner.ContactId.Value;

            // The decline targets the base event id. A single event gets an end date of start plus
            // duration, for example a 10:00 start with 3600 seconds ends at 11:00. A recurring
            // event gets no end date, so it covers the series.
            var decline = new EventAttending
            {
                EventId = eventDetail.GetBaseEventId(),
                ContactId = contactId,
                StartDate = eventDetail.StartDate,
                EndDate = eventDetail.Type == EventRecurringType.None ? eventDetail.StartDate.AddSeconds(eventDetail.DurationInSeconds) : null,
                Type = AttendingType.NotVisit
            };

            EventAttending existing = null;
            if (existingAttendings?.Count > 0)
            {
                // The kept record is the first one without a start date or with the decline's
                // start date, else the first in the list. Every other record for the owner is
                // deleted, leaving at most one attendance.
                existing = existingAttendings.FirstOrDefault(x => !x.StartDate.HasValue || x.StartDate == decline.StartDate) ?? existingAttendings[0];
                foreach (var attending in existingAttendings)
                {
                    if (existing != null && attending.Id == existing.Id)
                        continue;
                    _attendingRepository.Delete(attending.Id, contactId, dbContext);
                }
            }

            if (existing != null)
            {
                // When EventAttending's equality reports the existing record equal to the decline,
                // nothing is saved. Returning false then suppresses the notification.
                if (EventAttending.Equals(existing, decline))
                    return false;

                existing.StartDate = decline.StartDate;
                existing.EndDate = decline.EndDate;
                existing.Type = decline.Type;
                // The description is copied from the decline, which this method never sets.
                existing.Description = decline.Description;
                _attendingRepository.Save(existing, dbContext);
            }
            else
            {
                _attendingRepository.Save(decline, dbContext);
            }

            return true;
        }

        /// <summary>
        /// Sends the owner's NotVisit reaction by email through a modification session opened for
        /// the owner as an Api-sourced change. The session is disposed once the dispatcher returns.
        /// </summary>
        private void PublishDeclineNotification(Contracts.Events.EventDetail eventDetail, long contactId,
            User calendarOwner, ISessionContext dbContext)
        {
            if (!eventDetail.OrganizerId.HasValue || eventDetail.OrganizerId.Value == contactId)
                return;

            using var emSession = new EventModificationSession(dbContext, NotifyChannels.Email, calendarOwner, EventSourceType.Api, _calendarRepository);
            _calendarEventNotificationDispatcher.SendReaction(eventDetail, contactId, AttendingType.NotVisit, emSession, null);
        }
    }
}
