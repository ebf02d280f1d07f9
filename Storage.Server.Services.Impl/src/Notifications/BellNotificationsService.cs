/*
 * Turns domain events such as shares, task and sprint changes, role changes, mail, mentions,
 * calendar invites and reactions, reminders, directory expiry, data migration and DLP scans into
 * stored notifications, and relays each one to Telegram over the bus. Most save methods collect
 * target user ids and build a typed parameters object, then pass it through NewInfo and SaveInfo.
 * These serialize the parameters to JSON, drop the acting user and anyone who switched that kind
 * off, store one row and link it to the remaining users. GetList rebuilds a model per row from the
 * ModelTypes map. Per-user switches live under one key of the user's settings JSON and are read
 * both when saving and when shown.
 */
using System.Globalization;
using System.Reflection;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.CommonServices;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Dlp.Entities;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.Settings;
using DalGetNotificationsRequest = Storage.Server.Dal.Notifications.Entities.GetNotificationsRequest;
using DalNotificationState = Storage.Server.Dal.Notifications.Entities.NotificationState;
using NotificationState = Storage.Server.Contracts.Notifications.NotificationState;

namespace Storage.Server.Services.Impl.Notifications;

/// <summary>
/// In-app bell notifications: turns domain events into rows of "Notifications" linked to the
/// users they concern, and lists them back as typed models.
/// </summary>
public sealed class BellNotificationsService : IBellNotificationsService
{
    /// <summary> Key of the notification switches inside the user's settings JSON. </summary>
    private const string NotificationSettingsKey = "NotificationSettings";

    /// <summary> Names listed in a directory expiration summary before "and N more". </summary>
    private const int ExpiringNamesShown = 3;

    /// <summary> Model type of each notification type, found once among the 010 models. </summary>
    private static readonly Dictionary<UserNotificationType, Type> ModelTypes = typeof(UserNotificationModel).Assembly
        .GetTypes()
        .Where(t => !t.IsAbstract && typeof(UserNotificationModel).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
        .Select(t => (Type: t, Model: (UserNotificationModel)Activator.CreateInstance(t)!))
        .GroupBy(x => x.Model.NotificationType)
        .ToDictionary(g => g.Key, g => g.First().Type);

    private readonly INotificationRepository _notificationRepository;
    private readonly IUserRepository _userRepository;
    private readonly IRoleRepository _roleRepository;
    private readonly ICustomerRepository _customerRepository;
    private readonly IProjectRepository _projectRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentDirectoryRepository _directoryRepository;
    private readonly IEventRepository _eventRepository;
    private readonly IContactRepository _contactRepository;
    private readonly IUserSettingsRepository _userSettingsRepository;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly ISingleRmqBus _bus;
    private readonly ILogger _logger;

    public BellNotificationsService(INotificationRepository notificationRepository,
        IUserRepository userRepository,
        IRoleRepository roleRepository,
        ICustomerRepository customerRepository,
        IProjectRepository projectRepository,
        IDocumentRepository documentRepository,
        IDocumentDirectoryRepository directoryRepository,
        IEventRepository eventRepository,
        IContactRepository contactRepository,
        IUserSettingsRepository userSettingsRepository,
        IMessageSettingsService messageSettingsService,
        ISingleRmqBus bus,
        ILoggerFactory loggerFactory)
    {
        _notificationRepository = notificationRepository;
        _userRepository = userRepository;
        _roleRepository = roleRepository;
        _customerRepository = customerRepository;
        _projectRepository = projectRepository;
        _documentRepository = documentRepository;
        _directoryRepository = directoryRepository;
        _eventRepository = eventRepository;
        _contactRepository = contactRepository;
        _userSettingsRepository = userSettingsRepository;
        _messageSettingsService = messageSettingsService;
        _bus = bus;
        _logger = loggerFactory.CreateLogger<BellNotificationsService>();
    }

    #region Listing

    /// <summary>
    /// Pages the current user's notifications, 20 at a time when Count is zero or negative, and
    /// turns each row into the model type registered for its notification type.
    /// </summary>
    public GetNotificationsPagedResponse GetList(GetNotificationsPagedRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        // Without IsAll only the unread notifications are listed.
        var infos = _notificationRepository.GetNotifications(new DalGetNotificationsRequest
        {
            UserId = user.Id,
            Offset = request.Offset,
            Count = request.Count > 0 ? request.Count : 20,
            IncludeTypes = [],
            ExcludeTypes = [],
            States = request.IsAll ? [] : [(DalNotificationState)(int)NotificationState.Unread],
        }).ToList();

        // Source users are loaded in one batch for all positive ids; grouping by Id keeps the
        // dictionary build from failing if the repository repeats a user.
        var sourceIds = infos.Where(x => x.SourceUserId is > 0).Select(x => x.SourceUserId!.Value).Distinct().ToList();
        var users = sourceIds.Count == 0
            ? new Dictionary<long, User>()
            : _userRepository.GetByIdsWithoutRoles(sourceIds).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());

        var items = new List<UserNotificationModel>(infos.Count);
        foreach (var info in infos)
        {
            // Rows whose type has no registered model are left out of the page.
            if (!ModelTypes.TryGetValue(info.Type, out var modelType))
            {
                continue;
            }

            var model = (UserNotificationModel)Activator.CreateInstance(modelType)!;
            try
            {
                // A row whose JSON or references cannot be read is logged and skipped, so one bad
                // row does not fail the whole page.
                model.Fill(info, users, _messageSettingsService);
                items.Add(model);
            }
            catch (Exception e) when (e is JsonException or NullReferenceException or ArgumentNullException or KeyNotFoundException)
            {
                _logger.LogWarning(e, "Notification {Id} of type {Type} could not be read", info.Id, info.Type);
            }
        }

        // Counted over all unread rows, not only this page. With IsAll the total becomes the
        // number of models built for this page instead.
        var unreadCount = _notificationRepository.GetCountByStatus(NotificationState.Unread, null, user.Id);

        return new GetNotificationsPagedResponse
        {
            Items = items,
            TotalCount = request.IsAll ? items.Count : (int)unreadCount,
            UnreadCount = unreadCount,
            ReadDate = _notificationRepository.GetReadDate(user.Id)
        };
    }

    public void MarkAsRead(long? id, User user, NotificationState state)
    {
        ArgumentNullException.ThrowIfNull(user);

        _notificationRepository.MarkAsRead(user.Id, id, state);
    }

    public void SetReadDate(long userId, DateTime date)
    {
        _notificationRepository.UpdateReadDate(userId, date);
    }

    #endregion

    #region Save

    public void SaveShareNotification(ShareEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Nothing to announce when no entity ids are given.
        if (!request.Ids.FastAny())
        {
            return;
        }

        // Only these five entity types have a share kind; any other type returns without saving.
        var type = request.EntityType switch
        {
            EntityTypes.Document => UserNotificationType.DocumentShare,
            EntityTypes.Directory => UserNotificationType.DirectoryShare,
            EntityTypes.Project => UserNotificationType.ProjectShare,
            EntityTypes.Calendar => UserNotificationType.CalendareShare,
            EntityTypes.Room => UserNotificationType.RoomShare,
            _ => UserNotificationType.Default
        };
        if (type == UserNotificationType.Default)
        {
            return;
        }

        // Direct users plus every member of the given roles. Repeats and the sharing user are
        // removed later in SaveInfo.
        var targets = new List<long>(request.UserIds ?? []);
        if (request.RoleIds.FastAny())
        {
            targets.AddRange(_roleRepository.GetUserIds(request.RoleIds));
        }

        // Names are looked up only for documents, directories and projects, so a calendar or room
        // share has a null Subject.
        var names = GetEntityNames(request.EntityType, request.Ids);
        // One notification per shared entity, each linked to the same set of targets.
        foreach (var id in request.Ids)
        {
            names.TryGetValue(id, out var name);
            Save(type, request.User, targets, new UserNotificationAccessParameters
            {
                AccessType = request.Type,
                ModelAccessTypes = [request.Type],
                Subject = name,
                SubjectId = id
            });
        }
    }

    public void SaveProjectTaskNotifications(ProjectTaskActivity projectTaskActivity, ProjectTask task, User user, ProjectTask old)
    {
        ArgumentNullException.ThrowIfNull(projectTaskActivity);
        ArgumentNullException.ThrowIfNull(task);

        // A missing project leaves the project name null rather than failing.
        var project = _projectRepository.GetByIds([task.ProjectId]).FirstOrDefault();
        var performers = GetPerformers(task);
        var parameters = new UserNotificationTaskParameters
        {
            Subject = task.Title,
            SubjectId = task.Id,
            Key = task.Key,
            ProjectId = task.ProjectId,
            Project = project?.Name,
            SprintId = task.SprintId,
            Description = projectTaskActivity.Description
        };

        // The author of the task and its performers hear of it; a performer gets the "my task" kind.
        var others = new List<long> { task.AuthorId };
        // Save always drops the acting user, so whoever made the change never hears of it. For
        // example, the author who comments on their own task gets nothing.
        switch (projectTaskActivity.Type)
        {
            case ProjectTaskActivityType.AddTask:
                // A performer here gets both TaskCreated and AssignedToTask.
                Save(UserNotificationType.TaskCreated, user, others.Concat(performers).ToList(), parameters);
                Save(UserNotificationType.AssignedToTask, user, performers, parameters);
                break;
            case ProjectTaskActivityType.AssignTask:
                // Only the change in performers is announced: old {1,2} and new {2,3} tell user 3
                // of the assignment and user 1 of the removal, and user 2 gets nothing.
                var oldPerformers = old == null ? [] : GetPerformers(old);
                Save(UserNotificationType.AssignedToTask, user, performers.Except(oldPerformers).ToList(), parameters);
                Save(UserNotificationType.UnassignedFromTask, user, oldPerformers.Except(performers).ToList(), parameters);
                break;
            case ProjectTaskActivityType.Comment:
                // The author gets the general kind only when they are not also a performer;
                // performers get the "my task" kind.
                Save(UserNotificationType.TaskCommentAdded, user, others.Except(performers).ToList(), parameters);
                Save(UserNotificationType.MyTaskCommentAdded, user, performers, parameters);
                if (projectTaskActivity.MentionIds.FastAny())
                {
                    // Mentioned users get a separate notification on top of any they already got
                    // as author or performer.
                    Save(UserNotificationType.TaskCommentMention, user, projectTaskActivity.MentionIds, parameters);
                }
                break;
            case ProjectTaskActivityType.ChangeStatus:
                // Status ids are turned into names; a missing old task or status leaves OldStatus
                // null.
                parameters.Status = GetStatusName(task.Status);
                parameters.OldStatus = GetStatusName(old?.Status);
                Save(UserNotificationType.TaskStatusChanged, user, others.Except(performers).ToList(), parameters);
                Save(UserNotificationType.MyTaskStatusChanged, user, performers, parameters);
                break;
            case ProjectTaskActivityType.UploadAttachments:
                Save(UserNotificationType.TaskAttachmentAdded, user, others.Concat(performers).ToList(), parameters);
                break;
            default:
                // A change of project is announced as a move, and the general update below is then
                // not sent.
                if (old != null && old.ProjectId != task.ProjectId)
                {
                    parameters.MoveFrom = _projectRepository.GetByIds([old.ProjectId]).FirstOrDefault()?.Name;
                    parameters.OldProject = parameters.MoveFrom;
                    parameters.MoveTo = project?.Name;
                    Save(UserNotificationType.TaskMoved, user, others.Except(performers).ToList(), parameters);
                    Save(UserNotificationType.MyTaskMoved, user, performers, parameters);
                    break;
                }

                // Lists the changed fields as text; null when the activity carries no change
                // items.
                parameters.Fields = projectTaskActivity.ChangeItems?.Select(x => x.ToString()).ToList();
                Save(UserNotificationType.TaskUpdated, user, others.Except(performers).ToList(), parameters);
                Save(UserNotificationType.MyTaskUpdated, user, performers, parameters);
                break;
        }
    }

    public void SaveProjectSprintNotifications(ProjectSprint sprint, User user, ProjectSprint oldSprint)
    {
        ArgumentNullException.ThrowIfNull(sprint);

        // Only a new sprint has a notification kind of its own.
        if (oldSprint != null)
        {
            // Any edit to an existing sprint returns here without saving.
            return;
        }

        var project = _projectRepository.GetByIds([sprint.ProjectId]).FirstOrDefault();
        // The author is the only target, and SaveInfo drops it when it is also the acting user.
        Save(UserNotificationType.SprintCreated, user, [sprint.AuthorId], new UserNotificationSprintParameters
        {
            Subject = sprint.Name,
            SubjectId = sprint.Id,
            Project = project?.Name
        });
    }

    public void SaveRolesNotification(long userId, long roleId, ActionType actionType, User actionUser)
    {
        // Only adding and deleting a role produce a notification; other actions return.
        var type = actionType switch
        {
            ActionType.Add => UserNotificationType.RoleAssigned,
            ActionType.Delete => UserNotificationType.RoleDeleted,
            _ => UserNotificationType.Default
        };
        if (type == UserNotificationType.Default)
        {
            return;
        }

        var role = _roleRepository.Get([roleId]).FirstOrDefault();
        // The customer is looked up only when the role carries a customer id; its Company is
        // shown, falling back to Title.
        var customer = role?.CustomerId is int customerId ? _customerRepository.GetById(customerId) : null;
        Save(type, actionUser, [userId], new UserNotificationRoleActionParameters
        {
            Subject = role?.Name,
            SubjectId = roleId,
            CustomerName = customer?.Company ?? customer?.Title
        });
    }

    public void SaveEmailNotifications(List<Contracts.Entities.Email.EmailMessage> items)
    {
        if (!items.FastAny())
        {
            return;
        }

        foreach (var item in items)
        {
            // The sender is outside the user list: only its name is kept.
            var info = NewInfo(item.Important ? UserNotificationType.ImportantNewEmailMessage : UserNotificationType.NewEmailMessage,
                null,
                new UserNotificationParametersBase { Subject = item.Subject, SubjectId = item.Id });
            // With no source user, the shown sender is the display name, or the raw address when
            // that is empty; no user is excluded, so the owner is always eligible.
            info.SourceUserName = string.IsNullOrEmpty(item.FromDisplayName) ? item.FromAddress : item.FromDisplayName;
            SaveInfo(info, [item.OwnerId], null);
        }
    }

    public void SaveDocumentMensionNotifications(DocumentServerActionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var targets = new List<long>(request.UserIds ?? []);
        // Emails that match no user are dropped silently.
        foreach (var email in request.Emails ?? [])
        {
            var found = _userRepository.GetByEmail(email);
            if (found != null)
            {
                targets.Add(found.Id);
            }
        }

        var document = _documentRepository.GetShort([request.DocumentId]).FirstOrDefault();
        Save(UserNotificationType.DocumentMention, request.User, targets, new UserNotificationDocumentMentionParameters
        {
            Subject = document?.Name,
            SubjectId = request.DocumentId,
            Mention = request.Message
        });
    }

    public void SaveEventNotifications(SendEventNotificationMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // A reaction message is handled only as a reaction, and any events it carries are ignored.
        if (!string.IsNullOrEmpty(request.ReactionId))
        {
            SaveEventReaction(request);
            return;
        }

        // Event kinds other than invite, change and cancel are skipped one by one.
        foreach (var item in request.Events ?? [])
        {
            var type = item.EntityType switch
            {
                EntityTypes.Invites => UserNotificationType.CalendareEventInvite,
                EntityTypes.ChangeEvent => UserNotificationType.CalendareEventChange,
                EntityTypes.CancelEvent => UserNotificationType.CalendareEventChancel,
                _ => UserNotificationType.Default
            };
            if (type == UserNotificationType.Default)
            {
                continue;
            }

            // The entity is the participant row of the recipient.
            var participant = _eventRepository.GetParticipant(item.EntityId);
            // A participant that is a user maps to itself and a contact maps to its user. Any
            // other participant, or a contact with no user, gets nothing.
            var recipient = participant == null ? null : GetParticipantUserId(participant.EntityType, participant.EntityId);
            if (recipient == null)
            {
                continue;
            }

            var eventDetail = _eventRepository.GetEvent(participant!.EventId);
            Save(type, request.User, [recipient.Value], new UserEventNotificationBaseParameters
            {
                Subject = eventDetail?.Name,
                SubjectId = participant.EventId,
                Title = eventDetail?.Name
            });
        }
    }

    public void SaveUserEventNotification(SendNotificationToBellMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);

        foreach (var item in request.Notifications ?? [])
        {
            var eventDetail = _eventRepository.GetEvent(item.EventId);
            // The start falls back to NotifyAt and then to now. A 10:00 start with a 09:45
            // reminder gives TimeUntilStart of 15 minutes; with neither known it is about zero.
            var startsAt = eventDetail?.StartDate ?? item.NotifyAt ?? DateTime.UtcNow;
            var notifyAt = item.NotifyAt ?? DateTime.UtcNow;
            var info = NewInfo(UserNotificationType.EventUpcomingNotification, null, new UserEventNotificationParameters
            {
                Subject = eventDetail?.Name,
                SubjectId = item.EventId,
                Title = eventDetail?.Name,
                EventId = item.EventId,
                StartsAt = startsAt,
                EventStartDate = startsAt,
                TimeUntilStart = startsAt - notifyAt
            });
            // A reminder comes from the system, not from a user.
            info.SourceUserId = -1L;
            // No user is excluded, so the owner gets the reminder unless they switched this kind
            // off.
            SaveInfo(info, [item.OwnerId], null);
        }
    }

    public void SaveDirectoryExpirationNotification(DirectoryExpirationNotificationMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Owners are either one user or all members of a role; any other owner type, or an empty
        // role, saves nothing.
        var targets = GetOwnerUserIds(message.OwnerType, message.OwnerId);
        if (targets.Count == 0)
        {
            return;
        }

        var directory = _directoryRepository.GetByIds([message.DirectoryId]).FirstOrDefault();
        // The summary text is built once, in the culture of the first target user returned, and
        // shared by all targets.
        var culture = _userRepository.GetByIdsWithoutRoles(targets).FirstOrDefault()?.Culture;
        var names = message.ExpiringItemNames?.ToList() ?? [];
        // Both dates are cut to whole days, so the difference is whole. A notification date two
        // days ahead gives 2; today or a past date gives zero or less.
        var info = NewInfo(UserNotificationType.DirectoryExpiration, null, new UserNotificationDirectoryExpirationParameters
        {
            Subject = directory?.Name,
            SubjectId = message.DirectoryId,
            DaysUntilExpiration = (int)Math.Ceiling((message.NotificationDate.Date - DateTime.UtcNow.Date).TotalDays),
            DirectoryCount = message.ExpiringDirectoryIds?.Count ?? 0,
            DocumentCount = message.ExpiringDocumentIds?.Count ?? 0,
            ExpiringItemsSummary = GetExpiringSummary(names, culture)
        });
        info.SourceUserId = -1L;
        SaveInfo(info, targets, null);
    }

    public void SaveUserDataMigrationNotification(UserDataMigrationNotificationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The source is the user the data came from; if they are not found the notification simply
        // has no source user.
        var fromUser = _userRepository.GetByIdsWithoutRoles([request.FromUserId]).FirstOrDefault();
        var info = NewInfo(UserNotificationType.UserDataMigration, fromUser, new UserNotificationDataMigrationParameters
        {
            Subject = request.DirectoryName,
            SubjectId = request.DirectoryId,
            Mode = request.Mode,
            TotalFiles = request.TotalFiles,
            TotalBytes = request.TotalBytes
        });
        SaveInfo(info, [request.ToUserId], null);
    }

    public void NotifyDlpScanResult(FileDlpProcessingEntity item, string externalLinkUrl = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        // With no initiator there is nobody to tell.
        if (item.InitiatorUserId == null)
        {
            return;
        }

        // Blocked, infected and failed scans get their own kinds whatever the action. Any other
        // status is classed by the action, with DlpScanCompleted as the fallback.
        var type = item.Status switch
        {
            FileDlpProcessingStatus.Blocked or FileDlpProcessingStatus.Infected => UserNotificationType.DlpScanBlocked,
            FileDlpProcessingStatus.Error => UserNotificationType.DlpScanError,
            _ => item.Action switch
            {
                DlpScanActions.Upload => UserNotificationType.DlpUploadScan,
                DlpScanActions.Download => UserNotificationType.DlpDownloadScan,
                DlpScanActions.ShareInternal or DlpScanActions.ShareGuest => UserNotificationType.DlpShareScan,
                DlpScanActions.ExternalLink => UserNotificationType.DlpExternalLinkScan,
                _ => UserNotificationType.DlpScanCompleted
            }
        };

        var user = _userRepository.GetByIdsWithoutRoles([item.InitiatorUserId.Value]).FirstOrDefault();
        var culture = user?.Culture;
        // Texts are taken in the initiator's culture; the localized action name becomes argument
        // {0} of the result template.
        var action = BellNotificationTexts.Get(_messageSettingsService, culture, BellNotificationTexts.DlpActionKey(item.Action));
        var resultKey = type switch
        {
            UserNotificationType.DlpScanBlocked => BellNotificationTexts.DlpBlocked,
            UserNotificationType.DlpScanError => BellNotificationTexts.DlpError,
            _ => BellNotificationTexts.DlpCompleted
        };

        var document = _documentRepository.GetShort([item.DocumentId]).FirstOrDefault();
        var info = NewInfo(type, null, new UserNotificationDlpParameters
        {
            Subject = document?.Name,
            SubjectId = item.DocumentId,
            DocumentId = item.DocumentId,
            DirectoryId = document?.DirectoryId,
            TargetUserName = user?.Name,
            Action = item.Action,
            ActionDescription = action,
            Status = item.Status,
            ResultMessage = string.Format(CultureInfo.InvariantCulture, BellNotificationTexts.Get(_messageSettingsService, culture, resultKey), action),
            ExternalLinkUrl = externalLinkUrl
        });
        // Sent as coming from the system, and only to the initiator.
        info.SourceUserId = -1L;
        SaveInfo(info, [item.InitiatorUserId.Value], null);
    }

    #endregion

    #region Settings

    public UserNotificationSettings GetUserNotificationSettings(long userId, User currentUser)
    {
        // Access is checked before anything is read: a user may see only their own switches unless
        // they are an admin or super admin.
        CheckSettingsAccess(userId, currentUser);

        var stored = ReadSettings(userId);
        return new UserNotificationSettings
        {
            UserId = userId,
            Items = Enum.GetValues<UserNotificationType>()
                .Where(x => x != UserNotificationType.Default)
                .Select(x => new UserNotificationSettingItem { Type = x, IsEnabled = !stored.TryGetValue(x, out var on) || on })
                .ToList()
        };
    }

    public void SaveUserNotificationSettings(SaveUserNotificationSettingsRequest request, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(request);
        CheckSettingsAccess(request.UserId, currentUser);

        // Merges into what is stored, so kinds missing from the request keep their previous
        // switch.
        var stored = ReadSettings(request.UserId);
        foreach (var item in request.Items ?? [])
        {
            stored[item.Type] = item.IsEnabled;
        }

        // The switches live beside the other user settings, in the same JSON record.
        var setting = _userSettingsRepository.Get(request.UserId);
        // Only the notification key is replaced, so the other properties in the user's settings
        // JSON are kept when it is written back.
        var json = string.IsNullOrEmpty(setting?.Json) ? new JObject() : JObject.Parse(setting.Json);
        json[NotificationSettingsKey] = JArray.FromObject(stored.Select(x => new UserNotificationSettingItem { Type = x.Key, IsEnabled = x.Value }));
        _userSettingsRepository.Save(new UserSetting { UserId = request.UserId, Json = json.ToString(Formatting.None) });
    }

    private static void CheckSettingsAccess(long userId, User currentUser)
    {
        ArgumentNullException.ThrowIfNull(currentUser);

        // Same rule for reading and writing: the user themself, an admin or a super admin.
        if (currentUser.Id != userId && !currentUser.IsSuperAdmin() && !currentUser.IsAdmin())
        {
            throw new AccessDeniedException();
        }
    }

    private Dictionary<UserNotificationType, bool> ReadSettings(long userId)
    {
        var setting = _userSettingsRepository.Get(userId);
        if (string.IsNullOrEmpty(setting?.Json))
        {
            return new Dictionary<UserNotificationType, bool>();
        }

        // A record without the notification key gives an empty list; if a kind appears twice, the
        // last entry wins.
        var items = JObject.Parse(setting.Json)[NotificationSettingsKey]?.ToObject<List<UserNotificationSettingItem>>() ?? [];
        return items.GroupBy(x => x.Type).ToDictionary(x => x.Key, x => x.Last().IsEnabled);
    }

    #endregion

    #region Helpers

    private void Save(UserNotificationType type, User sourceUser, ICollection<long> targets, object parameters)
    {
        // The acting user is both the source shown and the one excluded from the targets.
        SaveInfo(NewInfo(type, sourceUser, parameters), targets, sourceUser?.Id);
    }

    private static NotificationInfo NewInfo(UserNotificationType type, User sourceUser, object parameters)
    {
        // The source kind comes from a fresh instance of the type's model; a type with no model is
        // marked as System.
        var source = ModelTypes.TryGetValue(type, out var modelType)
            ? ((UserNotificationModel)Activator.CreateInstance(modelType)!).Source
            : NotificationSource.System;

        return new NotificationInfo
        {
            Date = DateTime.UtcNow,
            SourceUserId = sourceUser?.Id,
            SourceUserName = sourceUser?.Name,
            Source = source,
            Type = type,
            Json = JsonConvert.SerializeObject(parameters)
        };
    }

    /// <summary>
    /// Saves one notification and links it to the targets, leaving out the user who caused it and
    /// the users who switched this kind off.
    /// </summary>
    private void SaveInfo(NotificationInfo info, ICollection<long> targets, long? excludeUserId)
    {
        // Keeps positive, distinct ids other than the excluded one, then drops users whose stored
        // switch for this kind is off. Each remaining candidate costs one settings read.
        var userIds = targets
            .Where(x => x > 0 && x != excludeUserId)
            .Distinct()
            .Where(x => !ReadSettings(x).TryGetValue(info.Type, out var on) || on)
            .ToList();
        // If everyone was filtered out, no row is stored and nothing goes to Telegram.
        if (userIds.Count == 0)
        {
            return;
        }

        // The row is stored once and then linked to every remaining user, so all of them share one
        // notification.
        var saved = _notificationRepository.Save([info]);
        _notificationRepository.Link(saved, userIds.Select(x => new UserNotificationTarget
        {
            UserId = x,
            ViewSource = NotificationSource.Site
        }).ToList());
        // Telegram is told only about the users the row was actually linked to.
        PublishTelegram(info, userIds);
    }

    /// <summary>
    /// One Telegram message for each user a notification was saved for; ITelegramNotificationService sends it only to
    /// a user with a linked chat.
    /// </summary>
    private void PublishTelegram(NotificationInfo info, ICollection<long> userIds)
    {
        var notification = new EventNotification
        {
            EntityId = info.NotificationId,
            Key = info.Type.ToString(),
            Date = info.Date,
            Params = JObject.Parse(info.Json!).Properties().Where(x => x.Value is JValue).Select(x => KeyValuePair.Create(x.Name, x.Value.ToString())).ToList()
        };
        // Users are loaded in one batch; each message carries that user's customer and culture.
        foreach (var user in _userRepository.GetByIdsWithoutRoles(userIds))
        {
            _bus.Publish(new SendTelegramNotificationMessage { CustomerId = user.CustomerId, UserId = user.Id, Notification = notification, Lang = user.Culture });
        }
    }

    private void SaveEventReaction(SendEventNotificationMessage request)
    {
        // Without both the organizer contact and the event there is nobody to tell.
        if (request.ReactionOrganizerContactId == null || request.ReactionEventId == null)
        {
            return;
        }

        // The organizer arrives as a contact and is turned into its user; a contact with no user
        // ends here.
        var organizerUserId = GetParticipantUserId(EntityTypes.Contact, request.ReactionOrganizerContactId.Value);
        if (organizerUserId == null)
        {
            return;
        }

        var eventDetail = _eventRepository.GetEvent(request.ReactionEventId.Value);
        // The parameters are a plain string map, so missing values become empty strings. The link
        // is the site URL setting followed by the calendar event path.
        var info = NewInfo(UserNotificationType.CalendarEventReaction, null, new Dictionary<string, string>
        {
            ["Subject"] = request.ReactionAttendeeName ?? string.Empty,
            ["Title"] = eventDetail?.Name ?? string.Empty,
            ["SubjectUrl"] = $"{_messageSettingsService.GetDefault(MessageKeys.SiteUrl, "", null)}/calendar/event/{request.ReactionEventId.Value}",
            ["Status"] = request.ReactionStatus?.ToString() ?? string.Empty
        });
        info.SourceUserName = request.ReactionAttendeeName;

        // Recorded once per reaction, so a redelivered message adds nothing.
        if (_notificationRepository.SaveReaction(info,
            new UserNotificationTarget { UserId = organizerUserId.Value, ViewSource = NotificationSource.Site },
            request.ReactionId,
            request.ReactionEventId.Value) != null)
        {
            // Telegram is told only when SaveReaction stored something, so a repeated reaction
            // sends nothing again.
            PublishTelegram(info, [organizerUserId.Value]);
        }
    }

    private long? GetParticipantUserId(EntityTypes entityType, long entityId)
    {
        // Only users and contacts can be turned into a user id; any other entity type gives null.
        return entityType switch
        {
            EntityTypes.User => entityId,
            EntityTypes.Contact => _contactRepository.Get([entityId]).FirstOrDefault()?.UserId,
            _ => null
        };
    }

    private List<long> GetOwnerUserIds(EntityTypes ownerType, long ownerId)
    {
        // Any owner type other than a user or a role gives an empty list, and the caller then
        // saves nothing.
        return ownerType switch
        {
            EntityTypes.User => [ownerId],
            EntityTypes.Role => _roleRepository.GetUserIds([ownerId]),
            _ => []
        };
    }

    private static List<long> GetPerformers(ProjectTask task)
    {
        // Joins the single PerformerId with the Performers list. Distinct keeps a user who is in
        // both from being counted twice.
        var ids = new List<long>();
        if (task.PerformerId.HasValue)
        {
            ids.Add(task.PerformerId.Value);
        }

        if (task.Performers != null)
        {
            ids.AddRange(task.Performers.Select(x => x.UserId));
        }

        return ids.Distinct().ToList();
    }

    private string GetStatusName(long? statusId)
    {
        // No status id means no name, and no repository lookup is made.
        return statusId == null ? null : _projectRepository.GetStatusTypes(statusId.Value)?.Name;
    }

    private Dictionary<long, string> GetEntityNames(EntityTypes entityType, List<long> ids)
    {
        // Grouping by Id keeps a repeated row from failing the dictionary build. Entity types
        // without a lookup get an empty map, so their names stay null.
        return entityType switch
        {
            EntityTypes.Document => _documentRepository.GetShort(ids).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First().Name),
            EntityTypes.Directory => _directoryRepository.GetByIds(ids).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First().Name),
            EntityTypes.Project => _projectRepository.GetByIds(ids).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First().Name),
            _ => new Dictionary<long, string>()
        };
    }

    private string GetExpiringSummary(List<string> names, string culture)
    {
        // An empty list gives a null summary.
        if (names.Count == 0)
        {
            return null;
        }

        // With three names or fewer they are just joined with commas.
        var shown = string.Join(", ", names.Take(ExpiringNamesShown));
        var rest = names.Count - ExpiringNamesShown;
        if (rest <= 0)
        {
            return shown;
        }

        // Five names give the first three joined, then the template with {0}=5, {1}=those names,
        // {2}=2 and {3}=the item word chosen for 2 in the user's culture.
        return string.Format(CultureInfo.InvariantCulture,
            BellNotificationTexts.Get(_messageSettingsService, culture, BellNotificationTexts.ExpiringSummary),
            names.Count,
            shown,
            rest,
            BellNotificationTexts.ItemWord(_messageSettingsService, culture, rest));
    }

    #endregion
}
