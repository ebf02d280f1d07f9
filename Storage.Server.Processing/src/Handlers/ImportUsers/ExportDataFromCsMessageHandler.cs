/*
 * Moves users, calendars, events, mail addresses and folder and file records out of the community
 * server repository into this system's services, then queues one file import message per user on
 * the bus. Handle records the run's task status around Process, and Process runs the steps in a
 * fixed order. Users are exported first, because the dictionaries filled there are what later
 * steps use to match source users and files to new user ids. Calendars exported per user are
 * gathered into a map keyed by source calendar id, which the sharing step reads next. The message
 * flags end the run at different points: CalendarOnly and OnlyUsers stop after users and
 * calendars, while OnlyFiles skips roles, calendars, sharing and email.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Calendars;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Import.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Common.Extensions;
using Calendar = Storage.Server.Contracts.Entities.Calendar.Calendar;

namespace Storage.Server.Processing.Handlers.ImportUsers
{
    public sealed class ExportDataFromCsMessageHandler: IMessageHandler<ExportDataFromCsMessage>
    {
        private readonly ICommunityServerRepository _communityServerRepository;
        private readonly ISettings _settings;
        private readonly ICalendarService _calendarService;
        private readonly ITaskRepository _taskRepository;
        private readonly IAccessRightsService _accessRightsService;
        private readonly IExportUsersService _exportUsersService;
        private readonly ICalendarRepository _calendarRepository;
        private readonly IEventService _eventService;

        private readonly IBusManager _busManager;
        private readonly ILogger _logger;
        private readonly ISessionProvider _sessionProvider;

        /// <summary>
        /// Root folder for the per-tenant file paths put in each published message; read from the
        /// "folder" setting with "Files" as the default.
        /// </summary>
        private readonly string _fileFolder;
        /// <summary>
        /// Read from the "customer" setting with 1 as the default. It is used for role and user
        /// export, and in place of tenant 0 when building file paths.
        /// </summary>
        private readonly int _customerId;

        /// <summary>
        /// Tried in order by DateTime.TryParseExact for an RRULE "until" value. The value is
        /// uppercased before parsing so that the quoted 'T' literal and a trailing "Z", matched by
        /// K, can match.
        /// </summary>
        private static readonly string[] DateTimeFormats = {
                "o",
                "yyyyMMdd'T'HHmmssK",
                "yyyyMMdd",
                "yyyy'-'MM'-'dd'T'HH'-'mm'-'ss'.'fffffffK",
                "yyyy'-'MM'-'dd'T'HH'-'mm'-'ss'.'fffK",
                "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fffK",
                "yyyy'-'MM'-'dd'T'HH'-'mm'-'ssK",
                "yyyy'-'MM'-'dd'T'HH':'mm':'ssK",
                "yyyy'-'MM'-'dd"
            };

        public ExportDataFromCsMessageHandler(ICommunityServerRepository communityServerRepository, ISettings settings,
                                              ICalendarService calendarService, ITaskRepository taskRepository,
                                              IAccessRightsService accessRightsService, IExportUsersService exportUsersService,
                                              ICalendarRepository calendarRepository, IEventService eventService, ILoggerFactory loggerFactory,
                                              Bsa.Msa.RabbitMq.Core.Interfaces.ISingleRmqBus bus, ISessionProvider sessionProvider)
        {
            _communityServerRepository = communityServerRepository;
            _settings = settings;
            _calendarService = calendarService;
            _taskRepository = taskRepository;
            _accessRightsService = accessRightsService;
            _exportUsersService = exportUsersService;
            _calendarRepository = calendarRepository;
            _eventService = eventService;

            _logger = loggerFactory.CreateLogger<ExportDataFromCsMessageHandler>();
            _busManager = bus;
            _sessionProvider = sessionProvider;

            // Settings are read once here, so a changed setting only takes effect in a new handler
            // instance.
            _fileFolder = MessageHandlerSettingsHelper.GetAttStrValue(_settings, "folder", "Files");
            _customerId = MessageHandlerSettingsHelper.GetAttIntValue(_settings, "customer", 1);
        }

        /// <summary>
        /// Wraps Process with task status tracking: InWork before it starts, then Error or Success.
        /// A missing task only skips the status updates. A failure is logged and rethrown, so the
        /// bus caller still sees it.
        /// </summary>
        public void Handle(ExportDataFromCsMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));

            // The task is looked up by the message's TaskId and may be null. Every status write
            // below is guarded by the same null check.
            var task = _taskRepository.Get(message.TaskId);
            if (task != null)
            {
                task.Status = UserTaskStatus.InWork;
                _taskRepository.Save(task);
            }

            try
            {
                Process(message);
            }
            catch (Exception e)
            {
                if (task != null)
                {
                    task.Status = UserTaskStatus.Error;
                    _taskRepository.Save(task);
                }

                _logger.LogError(e, "{EMessage}", e.Message);
                throw;
            }
            // Reached only when Process returns normally. Per-user failures inside Process are
            // logged and swallowed there, so they still end in Success.
            if (task != null)
            {
                task.Status = UserTaskStatus.Success;
                _taskRepository.Save(task);
            }
        }

        /// <summary>
        /// Runs the export pipeline for one message. The users list and the userDict, userDictById
        /// and calendars maps built early on are shared by every later step, so the order of steps
        /// matters.
        /// </summary>
        private void Process(ExportDataFromCsMessage message)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("{MessageGuid};CsUserId:{MessageCsUserId};CalendarOnly:{MessageCalendarOnly};OnlyFiles:{MessageOnlyFiles};folder:{FileFolder}",
                    message.Guid, message.CsUserId, message.CalendarOnly, message.OnlyFiles, _fileFolder);
            }

            // The full user list is always loaded. When CsUserId is given, it is replaced by that
            // user's list, and the rest of the run works only on that list.
            var users = _communityServerRepository.GetUserInfoAll();
            var userFilter = string.IsNullOrEmpty(message.CsUserId);
            if (!userFilter)
            {
                users = _communityServerRepository.GetUserInfoByUser(message.CsUserId);
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("{MessageGuid};count:{UsersCount};folder:{FileFolder}",
                message.Guid, users.Count, _fileFolder);
            }
            var calendars = new Dictionary<int, Calendar>();

            // userDict is keyed by the ExportUserInfo objects from users, so later lookups find a
            // user only when they pass those same objects. userDictById maps a source ExternalId
            // to the exported user and is used to set file owners.
            var userDict = new Dictionary<ExportUserInfo, Contracts.Models.User>(users.Count);
            var userDictById = new Dictionary<string, Contracts.Models.User>(users.Count);
            // Roles are exported once per run for the configured customer, before any user, even
            // when OnlyFiles is set.
            _exportUsersService.ExportRoles(_customerId);
            foreach (var exportUserInfo in users)
            {
                // A failure for one user is logged and the loop goes on. If ExportUser throws, the
                // user is left out of both dictionaries, so the email, sharing and file-owner
                // steps skip or ignore them. If calendar export throws, the user stays in the
                // dictionaries.
                try {
                    var exportedUser = UserExportData.MapUser(exportUserInfo);
                    var user = _exportUsersService.ExportUser(exportedUser, _customerId);
                    if (!message.OnlyFiles)
                    {
                        _exportUsersService.ExportUserRoles(user);
                    }

                    userDict[exportUserInfo] = user;
                    userDictById[exportUserInfo.ExternalId] = user;
                    if (!message.OnlyFiles)
                    {
                        ExportCalendars(exportUserInfo, user, calendars);
                    }
                } catch (Exception e) {
                    _logger.LogError(e, "Calendar:{Email};ExternalId:{ExternalId};{EMessage}", exportUserInfo.Email, exportUserInfo.ExternalId, e.Message);
                }
            }

            if (message.CalendarOnly || message.OnlyUsers)
            {
                return;
            }

            // userFilter is true when no CsUserId is given. So sharing rights are granted only in
            // the run that exports every user, and only for calendars exported earlier in this run.
            if (!message.OnlyFiles && userFilter)
            {
                CalendarRigths(users, userDict, calendars);
            }

            if (!message.OnlyFiles)
            {
                EmailExport(users, userDict);
            }
            var messages = new ConcurrentBag<string>();

            var allFolders = _communityServerRepository.GetAllFolders();
            var tree = _exportUsersService.GetFolderTree(allFolders);

            // All files are loaded once and grouped by folder id. Each user's folders then pick
            // their files from these groups.
            var allFiles = _communityServerRepository.GetFileInfoAll().GroupBy(x => x.FolderId).ToArray();
            var groupByTenant = users.GroupBy(x => x.Tenant);
            // Tenants are processed in parallel, and the users within a tenant one by one. The
            // shared tree, allFiles and userDictById are only read here, except that file objects
            // get their UserId set.
            Parallel.ForEach(groupByTenant, groups =>
            {
                var customerId = groups.Key;
                // A tenant of 0 falls back to the configured _customerId.
                if (customerId == 0)
                {
                    customerId = _customerId;
                }
                // The customer id is split into three two-digit groups from the right, and digits
                // above the sixth are dropped. For example, 1234567 gives d3 = 67, d2 = 45 and d1
                // = 23, so the path is "23/45/67"; customer 1 gives "00/00/01".
                var d3 = customerId % 100;
                var d2 = customerId % (100*100) / 100;
                var d1 = customerId % (100*100*100) / (100*100);

                var tenantPath = Path.Combine($"{d1:00}", $"{d2:00}", $"{d3:00}");
                var folder = Path.Combine(_fileFolder, tenantPath);
                foreach (var user in groups)
                {
                    var foldersData = GetFolderExportDatas(tree, user);
                    var userData = UserExportData.MapUser(user);
                    var files = new List<ExportFileInfo>(100);
                    foreach (var folderExport in foldersData)
                    {
                        // Files are taken only from folders selected for this user. A file whose
                        // creator was exported in this run gets that user's new id, and any other
                        // file keeps its existing UserId.
                        var files2 = allFiles.FirstOrDefault(x => x.Key == folderExport.Id);
                        if (files2 != null)
                        {
                            foreach (var file in files2)
                            {
                                if (userDictById.TryGetValue(file.CreateBy, out var userById))
                                {
                                    file.UserId = userById.Id;
                                }
                                files.Add(file);
                            }
                        }
                    }
                    
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        // messages.Count is read while other tenants are still adding to it, so
                        // the "Processed" number in these logs is only an approximate progress
                        // figure.
                        _logger.LogInformation("Start export folders for user:{UserEmail};{UserExternalId};folders:{FoldersCount};{FilesCount}; Processed {MessagesCount} from {UsersCount}",
                            user.Email, user.ExternalId, foldersData.Count, files.Count, messages.Count, users.Count);
                    }

                    // The folders are exported while their child lists are still filled in. The
                    // children are cleared only after this call and before the folders go into the
                    // published message.
                    _exportUsersService.ExportOnlyFoldersUser(userData, foldersData, customerId);
                    foreach (var folderExport in foldersData)
                    {
                        folderExport.ClearChildren();
                    }
                    
                    var exportMessage = new ImportDataWithFilesFromCsToCdMessage
                    {
                        CustomerId = customerId,
                        userInfo = user,
                        FoldersInfo = foldersData,
                        FilesInfo = files,
                        Path = folder,
                        OnlyFiles = message.OnlyFiles,
                    };

                    // One message is published per user, carrying the user, the folder list, the
                    // file list and the tenant path. ExternalId is added to the bag after
                    // publishing, so the bag counts published messages.
                    _busManager.Publish(exportMessage);
                    messages.Add(user.ExternalId);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Send export folders for user:{UserEmail};{UserExternalId};folders:{FoldersCount};{FilesCount}; Processed {MessagesCount} from {UsersCount}",
                            user.Email, user.ExternalId, foldersData.Count, files.Count, messages.Count, users.Count);
                    }
                }
            });

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Export process end {MessagesCount}", messages.Count);
            }
        }

        /// <summary>
        /// Picks the folders for one user from the full tree. A folder the user created is added as
        /// a light clone. A folder of type 6 or 1 created by someone else is added too, with its
        /// user-created children placed before it in the list. Clones are used so the shared tree,
        /// read by all tenants in parallel, is not changed.
        /// </summary>
        private static List<FolderExportData> GetFolderExportDatas(Dictionary<long, FolderExportData> tree, ExportUserInfo user)
        {
            var foldersData = new List<FolderExportData>(100);
            foreach (var folder in tree.Values)
            {
                if (folder.CreateBy == user.ExternalId)
                {
                    foldersData.Add(folder.CloneLite());
                } else if (folder.FolderType == 6 || folder.FolderType == 1)
                {
                    var folderClone = folder.CloneLite();
                    AddChildren(user, folder, foldersData);
                    foldersData.Add(folderClone);
                }
            }
            return foldersData;
        }
        
        /// <summary>
        /// Walks one folder's direct children and keeps those created by the user; once all is true
        /// it keeps every child. Each kept child with children of its own recurses with all set, so
        /// the depth of recursion follows the nesting of the folders.
        /// </summary>
        private static void AddChildren(ExportUserInfo user, FolderExportData folderExport, List<FolderExportData> folders, bool all = false)
        {
            foreach (var child in folderExport.Children)
            {
                if (all || child.CreateBy == user.ExternalId)
                {
                    folders.Add(child.CloneLite());
                    if (child.Children.FastAny())
                    {
                        // Every nested folder under a folder this user created is taken with it,
                        // whoever created it, so the recursion below collects the whole subtree.
                        // The shared tree, which every user and tenant reads at once, keeps its
                        // creators.
                        AddChildren(user, child, folders, true);
                    }
                }
            }
        }

        /// <summary>
        /// Exports each user's mail address on up to 10 threads. Users left out of userDict,
        /// because their export failed earlier, are skipped. A failure for one user is logged and
        /// does not stop the others.
        /// </summary>
        private void EmailExport(List<ExportUserInfo> users, Dictionary<ExportUserInfo, Contracts.Models.User> userDict)
        {
            Parallel.ForEach(users, new ParallelOptions{ MaxDegreeOfParallelism = 10 }, exportUserInfo =>
            {
                try
                {
                    if (!userDict.TryGetValue(exportUserInfo, out var user))
                    {
                        return;
                    }

                    // From the user's email records, the code takes only the one whose Address
                    // equals the user's Email. If there is no such record, or its address is
                    // empty, a warning is logged and nothing is exported.
                    var email = _communityServerRepository.GetEmail(exportUserInfo.ExternalId)
                        .FirstOrDefault(x => x.Address == exportUserInfo.Email);

                    if (!string.IsNullOrEmpty(email?.Address))
                    {
                        _exportUsersService.ExportUserMails(user, email);
                    }
                    else
                    {
                        _logger.LogWarning("Error export email:{ObjName};{ObjExternalId}", exportUserInfo.Name, exportUserInfo.ExternalId);
                    }
                } catch (Exception e) {
                    _logger.LogError(e, "Email:{ObjEmail};ExternalId:{ObjExternalId};{EMessage}", exportUserInfo.Email, exportUserInfo.ExternalId, e.Message);   
                }
            });
        }

        /// <summary>
        /// Grants read access on shared calendars, one user at a time. Only calendars in items,
        /// which holds the ones exported in this run keyed by source calendar id, are handled.
        /// Shared calendar ids not in that map are skipped.
        /// </summary>
        private void CalendarRigths(List<ExportUserInfo> users, Dictionary<ExportUserInfo, Contracts.Models.User> userDict, Dictionary<int, Calendar> items)
        {
            foreach (var exportUserInfo in users)
            {
                if (!userDict.TryGetValue(exportUserInfo, out var user))
                {
                    continue;
                }
                
                var calendarIds = _communityServerRepository.GetSharedCalendars(exportUserInfo.ExternalId);
                foreach (var calendarId in calendarIds)
                {
                    if (items.TryGetValue(calendarId, out var item))
                    {
                        // Owners get no grant on their own calendar. For other users the grant is
                        // added with the calendar owner's id as the last argument of AddUsers.
                        if (user.Id != item.OwnerId)
                        {
                            _accessRightsService.AddUsers(new List<long> {item.Id}, new List<long> {user.Id}, EntityTypes.Calendar, AccessType.Read, item.OwnerId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies one user's source calendars and their events, matching existing target calendars
        /// by name. Calendar saves use the session opened here; events are saved through the event
        /// service. Each result is recorded in items under the source calendar id for the later
        /// sharing step.
        /// </summary>
        private void ExportCalendars(ExportUserInfo exportUserInfo, Contracts.Models.User user, Dictionary<int, Calendar> items)
        {
            using (var session = _sessionProvider.Get(null))
            {
                var calendars = _communityServerRepository.GetCalendars(exportUserInfo.ExternalId);
                var existsCalendars = _calendarRepository.GetByUserIds(new List<long> { user.Id });

#pragma warning disable CA1310
                // Calendars are handled in ascending source id order. So when a user has no target
                // calendars yet, the lowest-id calendar created gets the Default type, and the
                // rest get User.
                foreach (var calendar in calendars.OrderBy(x => x.Id).ToList())
#pragma warning restore CA1310
                {
                    var found = existsCalendars.FirstOrDefault(x => x.Name == calendar.Name);
                    var events = _communityServerRepository.GetEvents(calendar.Id);
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Export Calendar {CalendarName} for user {UserId};{UserEmail}; Events:{EventsCount}",
                        calendar.Name, user.Id, user.Email, events.Count);
                    }

                    // New calendar: it is added to existsCalendars after saving, so later source
                    // calendars with the same name in this loop match it. It also makes every
                    // later new calendar get the User type.
                    if (found == null)
                    {
                        found = new Calendar
                        {
                            BackColor = GetHexColor(calendar.BackColor),
                            Color = GetHexColor(calendar.TextColor),
                            CustomerId = user.CustomerId,
                            Name = calendar.Name,
                            ShortName = calendar.Name,
                            Type = existsCalendars.FastAny() ? CalendarType.User : CalendarType.Default,
                            Status = CalendarStatus.Active,
                            OwnerId = user.Id,
                            ViewPeriod = CalendarViewPeriod.Month,
                        };
                        _calendarRepository.Save(found, session);
                        existsCalendars.Add(found);
                    }
                    else
                    {
                        // Existing calendar with the same name: it is cleared first, and its
                        // colours are refreshed, before the source events are exported into it
                        // again.
                        _calendarService.Clear(found, user);
                        found.BackColor = GetHexColor(calendar.BackColor);
                        found.Color = GetHexColor(calendar.TextColor);
                        _calendarRepository.Save(found, session);
                    }

                    ExportEvents(user, events, found);
                    items[calendar.Id] = found;
                }
            }
        }

        /// <summary>
        /// Saves each source event as a single event in the target calendar, on up to 10 threads. A
        /// failure inside comes out of Parallel.ForEach as an AggregateException and ends this
        /// user's calendar export.
        /// </summary>
        private void ExportEvents(Contracts.Models.User user, List<ExportEvent> events, Calendar found)
        {
            Parallel.ForEach(events, new ParallelOptions { MaxDegreeOfParallelism = 10 }, @event =>
            {
                // Duration is the whole seconds from start to end; for example, 10:00 to 11:30
                // gives 5400. All-day events are set to exactly one day (86400 seconds) whatever
                // their end date.
                var durationInSeconds = (long)(@event.EndDate - @event.StartDate).TotalSeconds;

                if (@event.AllDayLong)
                {
                    durationInSeconds = 86400;
                }

                var eventRecurringType = GetEventRecurringType(@event, out var recurring);

                var saveRequest = new SaveEventDetailRequest
                {
                    CurrentUser = user,
                    SaveType = EventSaveType.OnlyThis,
                    EventData = new EventDetail
                    {
                        OwnerId = user.Id,
                        CalendarId = found.Id,
                        Description = @event.Description,
                        Name = @event.Name,
                        ExternalId = @event.Id.ToString(CultureInfo.InvariantCulture),
                        DurationInSeconds = durationInSeconds,
                        Type = eventRecurringType,
                        Recurring = recurring,
                        StartDate = @event.StartDate
                    }
                };
                _eventService.Save(saveRequest);
            });
        }

        /// <summary>
        /// Reads an RRULE-style string made of semicolon-separated key=value pairs. Keys and values
        /// must be lowercase, as in "freq=weekly;interval=2;byday=mo,we", which gives EachWeek, an
        /// interval of 2 and Monday|Wednesday. Unknown keys, values and parts without "=" are
        /// ignored. Without a known freq the result is None, recurring is null, and all other parts
        /// are dropped.
        /// </summary>
        private static EventRecurringType GetEventRecurringType(ExportEvent @event, out EventRecurring recurring)
        {
            var type = EventRecurringType.None;
            var interval = 1;
            int? count = null;
            DateTime? endDate = null;
            DaysOfWeek? dayOfWeek = null;
            if (!string.IsNullOrEmpty(@event.Rrule))
            {
                var additions = @event.Rrule.Split(";");
                foreach (var addition in additions)
                {
                    var data = addition.Split("=");
                    if (data.Length > 1)
                    {
                        switch (data[0])
                        {
                            case "freq":
                                switch (data[1])
                                {
                                    case "daily":
                                        type = EventRecurringType.EachDay;
                                        break;
                                    case "weekly":
                                        type = EventRecurringType.EachWeek;
                                        break;
                                    case "monthly":
                                        type = EventRecurringType.EachMonth;
                                        break;
                                    case "yearly":
                                        type = EventRecurringType.EachYear;
                                        break;
                                }
                                break;
                            case "interval":
                                // int.Parse throws on a non-integer interval or count, and that
                                // failure ends the export of this event batch.
                                interval = int.Parse(data[1], NumberStyles.Integer);
                                break;
                            case "count":
                                count = int.Parse(data[1], NumberStyles.Integer);
                                break;
                            case "until":
                                // An until value that matches none of the formats is ignored, and
                                // the end date then falls back to 100 years after the start.
                                var parsedAt = DateTime.TryParseExact(data[1].ToUpperInvariant(), DateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var parsedDate);
                                if (parsedAt)
                                {
                                    endDate = parsedDate;
                                }
                                break;
                            case "byday":
                                var days = data[1].Split(",");
                                for (var index = 0; index < days.Length; index++)
                                {
                                    // Only bare two-letter day codes match. A code with a position
                                    // prefix, such as "1mo", adds no day.
                                    switch (days[index])
                                    {
                                        case "su":
                                            dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Sunday);
                                            break;
                                        case "mo":
                                            dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Monday);
                                            break;
                                        case "tu":
                                            dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Tuesday);
                                            break;
                                        case "we":
                                            dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Wednesday);
                                            break;
                                        case "th":
                                            dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Thursday);
                                            break;
                                        case "fr":
                                            dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Friday);
                                            break;
                                        case "sa":
                                            dayOfWeek = SetDayOfWeek(dayOfWeek, DaysOfWeek.Saturday);
                                            break;
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            recurring = null;
            if (type != EventRecurringType.None)
            {
                // The time of day for each occurrence comes from the event's start. Yearly rules
                // also take the month and day from the start date.
                recurring = new EventRecurring
                {
                    DayOfWeek = dayOfWeek,
                    Count = count,
                    StartDate = @event.StartDate,
                    Interval = interval,
                    EndDate = endDate ?? @event.StartDate.AddYears(100),
                    Hours = @event.StartDate.Hour,
                    Minutes = @event.StartDate.Minute,
                    Seconds = @event.StartDate.Second
                };
                if (type == EventRecurringType.EachYear)
                {
                    recurring.MonthNumber = @event.StartDate.Month;
                    recurring.DayNumber = @event.StartDate.Day;
                }
            }
            return type;
        }

        /// <summary>
        /// Bitwise-ORs one day into the running set, starting from the given day when nothing has
        /// been set yet.
        /// </summary>
        private static DaysOfWeek? SetDayOfWeek(DaysOfWeek? dayOfWeek, DaysOfWeek daysOfWeek)
        {
            if (dayOfWeek != null)
            {
                dayOfWeek |= daysOfWeek;
            }
            else
            {
                dayOfWeek = daysOfWeek;
            }

            return dayOfWeek;
        }

        /// <summary>
        /// Turns a CSS-style "rgb(r, g, b)" colour into "#RRGGBB"; for example, "rgb(255, 0, 128)"
        /// gives "#FF0080". Any extra components after the first three, such as an alpha value, are
        /// ignored. Any other input is returned unchanged, not lowercased. If fewer than three
        /// numbers are found between the parentheses, the original string is also returned.
        /// </summary>
        private static string GetHexColor(string backColor)
        {
            var rgb = backColor.ToLowerInvariantLocal();
            if (backColor != null && rgb.StartsWith("rgb", StringComparison.Ordinal))
            {
                rgb = rgb.Trim(' ');
                var begin = rgb.Trim(' ').IndexOf('(', StringComparison.Ordinal);
                var end = rgb.IndexOf(')', StringComparison.Ordinal);
                // begin must be above 0 because "rgb" comes before the opening parenthesis. end
                // must come after begin for the substring between them to exist.
                if (begin > 0 && end > begin)
                {
                    rgb = rgb.Substring(begin + 1, end - begin - 1);
                    var rgbNumbers = rgb.Split(new [] {',', ' '}, StringSplitOptions.RemoveEmptyEntries);
                    if (rgbNumbers.Length > 2)
                    {
                        backColor = "#" + GetHex(rgbNumbers[0]) + GetHex(rgbNumbers[1]) + GetHex(rgbNumbers[2]);
                    }
                }
            }

            return backColor;
        }

        private static string GetHex(string s)
        {
            // Formats as uppercase hex with at least two digits, so 5 gives "05" and 300 gives
            // "12C". Text that is not an integer makes int.Parse throw, which ends that user's
            // calendar export.
            return int.Parse(s, NumberStyles.Integer).ToString("X2");
        }
    }

    /// <summary>
    /// A message type with one settable flag, DeleteSourceFolder, and no behaviour of its own.
    /// </summary>
    public sealed class FixExportFromCsMessage
    {
        public bool DeleteSourceFolder { get; set; }
    }
}
