/*
 * Notification models for project tasks and sprints. The task classes inherit Source and
 * GetProjectTaskUrl from their base class. Each Fill override reads UserNotificationTaskParameters
 * and passes Project, Subject and a task URL, plus, for most events, fields specific to that
 * event: changed fields, move endpoints, statuses or a description. The My-prefixed and unassigned
 * variants change only NotificationType and reuse their parent's Fill.
 * SprintCreatedUserNotificationModel stands apart and derives directly from UserNotificationModel
 * with the Projects source.
 */
using Storage.Server.Common;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
/// There is no Fill override here, so the payload is whatever the base class's Fill produces.
/// </summary>
public sealed class TaskCreatedUserNotificationModel : ProjectTaskUserNotificationModelBase
{
    public override UserNotificationType NotificationType => UserNotificationType.TaskCreated;
}

public class TaskUpdatedUserNotificationModel : ProjectTaskUserNotificationModelBase
{
    public override UserNotificationType NotificationType => UserNotificationType.TaskUpdated;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        // ThrowIfNull runs before FillInternal, so a null info fails at once, before it reaches
        // the lambda or the base code. Every Fill in this file starts the same way.
        ArgumentNullException.ThrowIfNull(info);

        // Besides the common Project, Subject and Url, only this event passes Fields.
        FillInternal<UserNotificationTaskParameters>(info, users, messageSettingsService, json => new
        {
            json.Fields,
            json.Project,
            json.Subject,
            Url = GetProjectTaskUrl(json, messageSettingsService)
        });
    }
}

/// <summary>
/// Uses the same Fill as TaskUpdatedUserNotificationModel and differs only in NotificationType. The
/// same holds for the other My-prefixed classes below.
/// </summary>
public sealed class MyTaskUpdatedUserNotificationModel : TaskUpdatedUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.MyTaskUpdated;
}

public class TaskMovedUserNotificationModel : ProjectTaskUserNotificationModelBase
{
    public override UserNotificationType NotificationType => UserNotificationType.TaskMoved;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        // Passes MoveFrom and MoveTo, so both ends of the move appear alongside the common
        // project, subject and URL.
        FillInternal<UserNotificationTaskParameters>(info, users, messageSettingsService, json => new
        {
            json.MoveFrom,
            json.MoveTo,
            json.Project,
            json.Subject,
            Url = GetProjectTaskUrl(json, messageSettingsService)
        });
    }
}

public sealed class MyTaskMovedUserNotificationModel : TaskMovedUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.MyTaskMoved;
}

public class TaskStatusChangedUserNotificationModel : ProjectTaskUserNotificationModelBase
{
    public override UserNotificationType NotificationType => UserNotificationType.TaskStatusChanged;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        // Sends OldStatus next to Status, so a consumer gets both the previous and the current
        // value.
        FillInternal<UserNotificationTaskParameters>(info, users, messageSettingsService, json => new
        {
            json.OldStatus,
            json.Status,
            json.Project,
            json.Subject,
            Url = GetProjectTaskUrl(json, messageSettingsService)
        });
    }
}

public sealed class MyTaskStatusChangedUserNotificationModel : TaskStatusChangedUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.MyTaskStatusChanged;
}

public class TaskCommentAddedUserNotificationModel : ProjectTaskUserNotificationModelBase
{
    public override UserNotificationType NotificationType => UserNotificationType.TaskCommentAdded;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        // Description is included here and in TaskCommentMentionUserNotificationModel, whose Fill
        // builds an identical payload under a different type.
        FillInternal<UserNotificationTaskParameters>(info, users, messageSettingsService, json => new
        {
            json.Description,
            json.Project,
            json.Subject,
            Url = GetProjectTaskUrl(json, messageSettingsService)
        });
    }
}

public sealed class MyTaskCommendAddedUserNotificationModel : TaskCommentAddedUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.MyTaskCommentAdded;
}

/// <summary>
/// Like TaskCreated, neither assignment class overrides Fill, so both carry the base class's
/// payload and differ only in NotificationType.
/// </summary>
public class AssignedToTaskUserNotificationModel : ProjectTaskUserNotificationModelBase
{
    public override UserNotificationType NotificationType => UserNotificationType.AssignedToTask;
}

public sealed class UnAssignedToTaskUserNotificationModel : AssignedToTaskUserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.UnassignedFromTask;
}

public sealed class TaskCommentMentionUserNotificationModel : ProjectTaskUserNotificationModelBase
{
    public override UserNotificationType NotificationType => UserNotificationType.TaskCommentMention;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        FillInternal<UserNotificationTaskParameters>(info, users, messageSettingsService, json => new
        {
            json.Description,
            json.Project,
            json.Subject,
            Url = GetProjectTaskUrl(json, messageSettingsService)
        });
    }
}

public sealed class TaskAttachmentAddedUserNotificationModel : ProjectTaskUserNotificationModelBase
{
    public override UserNotificationType NotificationType => UserNotificationType.TaskAttachmentAdded;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        // The smallest task payload: just project, subject and URL, with no field describing the
        // attachment itself.
        FillInternal<UserNotificationTaskParameters>(info, users, messageSettingsService, json => new
        {
            json.Project,
            json.Subject,
            Url = GetProjectTaskUrl(json, messageSettingsService)
        });
    }
}

/// <summary>
/// Derives from UserNotificationModel rather than the task base, so it declares its own Projects
/// source and builds its URL with a sprint helper.
/// </summary>
public sealed class SprintCreatedUserNotificationModel : UserNotificationModel
{
    public override UserNotificationType NotificationType => UserNotificationType.SprintCreated;

    public override NotificationSource Source => NotificationSource.Projects;

    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        ArgumentNullException.ThrowIfNull(info);

        // GetValueOrDefault turns a missing SubjectId into 0, so the sprint URL is then built with
        // id 0 instead of failing.
        FillInternal<UserNotificationSprintParameters>(info, users, messageSettingsService, json => new
        {
            json.Project,
            json.Subject,
            Url = UserActions.UserActionsHelper.GetProjectSprintUrl(messageSettingsService, json.SubjectId.GetValueOrDefault())
        });
    }
}
