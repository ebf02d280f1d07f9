/*
 * Turns a stored notification record into a typed model that fixes its NotificationType and Source
 * through overrides. Each Fill calls FillInternal with the parameters class for that kind of
 * notification. FillInternal deserializes info.Json into that class, copies the common fields and
 * the sender's name and avatar, and then runs the given lambda to build Payload. Payload is an
 * anonymous object with selected parameter fields, usually plus a Link built by UserActionsHelper.
 * Subclasses that only override NotificationType, such as MyDocumentCommentUserNotificationModel
 * and most DLP variants, reuse their parent's Fill and so produce the same payload shape.
 */
using System.Globalization;
using Storage.Server.Common;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Services.Common;
using System.Text.Json.Serialization;
using Storage.Server.Contracts.Dlp;

namespace Storage.Server.Services.Notifications.Entities;

/// <summary>
/// Уведомление о предоставлении доступа к документу
/// </summary>
public sealed class DocumentShareUserNotificationModel: UserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.DocumentShare;

    /// <inheritdoc />
    public override NotificationSource Source => NotificationSource.Disk;

    /// <inheritdoc />
    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        // Only info is checked here, so a null record fails with ArgumentNullException before any
        // JSON is read. A null users or messageSettingsService is not guarded at this point.
        ArgumentNullException.ThrowIfNull(info);

        // The lambda runs only after the common fields are filled. Link comes from info.Type, the
        // type stored in the record rather than the overridden NotificationType, together with the
        // deserialized SubjectId.
        FillInternal<UserNotificationAccessParameters>(
            info,
            users,
            messageSettingsService,
            json => new
            {
                json.AccessType,
                json.Subject,
                json.ModelAccessTypes,
                Link = UserActions.UserActionsHelper.GetEntityUrl(
                    messageSettingsService,
                    info.Type,
                    json.SubjectId)
            });
    }
}

/// <summary>
/// Заявка назначена на пользователя
/// </summary>
public class ProjectTaskUserNotificationModelBase : UserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.AssignedToTask;

    /// <inheritdoc />
    public override NotificationSource Source => NotificationSource.Projects;

    /// <inheritdoc />
    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        // The same guard on info as in the other models applies before the task parameters are
        // deserialized.
        ArgumentNullException.ThrowIfNull(info);

        // Link is built by the virtual GetProjectTaskUrl, so a derived class can change how the
        // task link is formed without rewriting Fill or the payload shape.
        FillInternal<UserNotificationTaskParameters>(
            info,
            users,
            messageSettingsService,
            json => new
            {
                json.Project,
                json.Subject,
                Link = GetProjectTaskUrl(json, messageSettingsService)
            });
    }

    /// <summary>
    ///     Получить урл заявки
    /// </summary>
    /// <param name="json"></param>
    /// <param name="messageSettingsService">Сервис настроек</param>
    protected virtual string? GetProjectTaskUrl(UserNotificationTaskParameters json, IMessageSettingsService messageSettingsService)
    {
        // json is the deserialized parameters object, and it is null if the stored JSON held a
        // null value. This guard turns that case into ArgumentNullException instead of a null
        // dereference on json.Key.
        ArgumentNullException.ThrowIfNull(json);

        // Key takes priority, and SubjectId is used only when Key is null or empty. For example,
        // Key "ABC-7" with SubjectId 42 gives a URL built from "ABC-7", while Key "" with
        // SubjectId 42 gives one built from "42". The invariant culture keeps the number text
        // independent of the server's current culture, and a null SubjectId passes null on.
        return string.IsNullOrEmpty(json.Key)
             ? UserActions.UserActionsHelper.GetProjectTaskUrl(messageSettingsService, json.SubjectId?.ToString(CultureInfo.InvariantCulture))
             : UserActions.UserActionsHelper.GetProjectTaskUrl(messageSettingsService, json.Key);
    }
}

/// <summary>
/// Упоминания документа
/// </summary>
public sealed class DocumentMentionUserNotificationModel : UserNotificationModel
{
	/// <inheritdoc />
	public override UserNotificationType NotificationType => UserNotificationType.DocumentMention;

	/// <inheritdoc />
	public override NotificationSource Source => NotificationSource.Disk;

	/// <inheritdoc />
	public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
	{
		// Null info is rejected before the mention parameters are deserialized.
		ArgumentNullException.ThrowIfNull(info);

		// The payload carries the mention data and subject, and Link points at the mentioned
		// entity, resolved from info.Type and SubjectId.
		FillInternal<UserNotificationDocumentMentionParameters>(
			info,
			users,
			messageSettingsService,
			json => new
			{
				json.Mention,
				json.Subject,
                Link = UserActions.UserActionsHelper.GetEntityUrl(
	                messageSettingsService, 
	                info.Type,
	                json.SubjectId)
            });
	}
}

/// <summary>
/// Уведомление о комментарии к документу
/// </summary>
public class DocumentCommentUserNotificationModel : UserNotificationModel
{
	/// <inheritdoc />
	public override UserNotificationType NotificationType => UserNotificationType.DocumentComment;

	/// <inheritdoc />
	public override NotificationSource Source => NotificationSource.Disk;

	/// <inheritdoc />
	public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
	{
		// Null info is rejected here, and MyDocumentCommentUserNotificationModel inherits this
		// check together with the rest of Fill.
		ArgumentNullException.ThrowIfNull(info);

		// The payload holds the comment and subject plus an entity Link, built from info.Type and
		// SubjectId as in the other Disk models.
		FillInternal<UserNotificationDocumentCommentParameters>(
			info,
			users,
			messageSettingsService,
			json => new
			{
				json.Comment,
				json.Subject,
                Link = UserActions.UserActionsHelper.GetEntityUrl(
	                messageSettingsService, 
	                info.Type,
	                json.SubjectId)
            });
	}

}

/// <summary>
/// Уведомление о комментарии от самого себя
/// </summary>
public sealed class MyDocumentCommentUserNotificationModel : DocumentCommentUserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.MyDocumentComment;
}


/// <summary>
/// Базовый класс для DLP-уведомлений
/// </summary>
public abstract class DlpScanUserNotificationModel : UserNotificationModel
{
    /// <inheritdoc />
    public override NotificationSource Source => NotificationSource.Disk;

    /// <inheritdoc />
    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        // Six of the seven DLP subclasses reuse this Fill unchanged, so this guard and the payload
        // below apply to all of them except DlpUploadScanUserNotificationModel.
        ArgumentNullException.ThrowIfNull(info);

        // The full DLP payload passes through every parameter field. Unlike the entity-based
        // models, Link is built by GetDocumentUrl from SubjectId alone, without info.Type.
        FillInternal<UserNotificationDlpParameters>(
            info,
            users,
            messageSettingsService,
            json => new
            {
                json.RoleName,
                json.TargetUserName,
                json.Subject,
                json.SubjectId,
                json.DirectoryId,
                json.DocumentId,
                json.DirectoryPath,
                json.Action,
                json.ActionDescription,
                json.Status,
                json.ResultMessage,
                json.DownloadUrl,
                json.ExternalLinkUrl,
                Link = UserActions.UserActionsHelper.GetDocumentUrl(
                    messageSettingsService,
                    json.SubjectId)
            });
    }
}

/// <summary>
/// Уведомление о результатах DLP-сканирования файла
/// </summary>
public sealed class DlpScanCompletedUserNotificationModel : DlpScanUserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.DlpScanCompleted;
}

/// <summary>
/// Уведомление о блокировке файла DLP-системой
/// </summary>
public sealed class DlpScanBlockedUserNotificationModel : DlpScanUserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.DlpScanBlocked;
}

/// <summary>
/// Уведомление об ошибке проверки файла DLP-системой
/// </summary>
public sealed class DlpScanErrorUserNotificationModel : DlpScanUserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.DlpScanError;
}

/// <summary>
/// Уведомление о результатах DLP-проверки загружаемого файла
/// </summary>
public sealed class DlpUploadScanUserNotificationModel : DlpScanUserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.DlpUploadScan;

    /// <inheritdoc />
    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        // The upload scan overrides the shared DLP Fill to narrow the payload, but it keeps the
        // same null check on info.
        ArgumentNullException.ThrowIfNull(info);

        // Fewer fields are exposed than in the base DLP payload. DirectoryId, DirectoryPath,
        // Action, ActionDescription, ResultMessage, DownloadUrl and ExternalLinkUrl are left out
        // even though they are deserialized. Link is still built from SubjectId.
        FillInternal<UserNotificationDlpParameters>(
            info,
            users,
            messageSettingsService,
            json => new
            {
                json.RoleName,
                json.TargetUserName,
                json.Subject,
                json.SubjectId,
                json.DocumentId,
                json.Status,
                Link = UserActions.UserActionsHelper.GetDocumentUrl(
                    messageSettingsService,
                    json.SubjectId)
            });
    }
}

/// <summary>
/// Уведомление о результатах DLP-проверки файла перед открытием доступа другим пользователям
/// </summary>
public sealed class DlpShareScanUserNotificationModel : DlpScanUserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.DlpShareScan;
}

/// <summary>
/// Уведомление о результатах DLP-проверки файла перед предоставлением доступа на скачивание
/// </summary>
public sealed class DlpDownloadScanUserNotificationModel : DlpScanUserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.DlpDownloadScan;
}

/// <summary>
/// Уведомление о результатах DLP-проверки файла перед предоставлением доступа по внешней ссылке
/// </summary>
public sealed class DlpExternalLinkScanUserNotificationModel : DlpScanUserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.DlpExternalLinkScan;
}

/// <summary>
/// Уведомление о подписке на события сущностей
/// </summary>
public sealed class EntitiesEventsSubscriptionDigestUserNotificationModel : UserNotificationModel
{
    /// <inheritdoc />
    public override UserNotificationType NotificationType => UserNotificationType.EntitiesEventsSubscriptionDigest;

    /// <inheritdoc />
    public override NotificationSource Source => NotificationSource.Disk;

    /// <inheritdoc />
    public override void Fill(UserNotificationInfo info, Dictionary<long, User> users, IMessageSettingsService messageSettingsService)
    {
        // Null info is rejected before the digest parameters are read.
        ArgumentNullException.ThrowIfNull(info);

        // This is the only model in this file whose payload has no Link. The client receives only
        // the subscription id, period, items and report identifiers.
        FillInternal<UserNotificationEntitiesEventsSubscriptionParameters>(
            info,
            users,
            messageSettingsService,
            json => new
            {
                json.SubscriptionId,
                json.Period,
                json.Items,
                json.ReportDocumentId,
                json.ReportName
            });
    }
}
