/*
 * Contract for the in-app bell notification list: paged reads, marking items read, and one Save
 * method per source of notifications. The sources include shares, project tasks and sprints,
 * roles, email, document mentions, events, directory expiry and data migration. It also covers
 * per-user notification settings and DLP scan results.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.CommonServices;
using Storage.Server.Dal.Dlp.Entities;
using Storage.Server.Dal.Notifications;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.Settings.Entities;

namespace Storage.Server.Services.Notifications;

public interface IBellNotificationsService
{
	GetNotificationsPagedResponse GetList(GetNotificationsPagedRequest request, User user);
	void MarkAsRead(long? id, User user, NotificationState state);
	/// <summary>
	/// Takes a raw user id and a date rather than a User.
	/// </summary>
	void SetReadDate(long userId, DateTime date);
	void SaveShareNotification(ShareEntityRequest request);
	/// <summary>
	/// Receives both task and old, with the same parameter list as
	/// IProjectNotificationsService.Notify.
	/// </summary>
	void SaveProjectTaskNotifications(ProjectTaskActivity projectTaskActivity, ProjectTask task, User user, ProjectTask old);
	void SaveProjectSprintNotifications(ProjectSprint sprint, User user, ProjectSprint oldSprint);
	void SaveRolesNotification(long userId, long roleId, ActionType actionType, User actionUser);
	/// <summary>
	/// EmailMessage is reached through Contracts.Entities.Email because that namespace is not
	/// imported here.
	/// </summary>
	void SaveEmailNotifications(List<Contracts.Entities.Email.EmailMessage> items);
	void SaveDocumentMensionNotifications(DocumentServerActionRequest request);
	void SaveEventNotifications(SendEventNotificationMessage request);
	void SaveUserEventNotification(SendNotificationToBellMessage request);
	void SaveDirectoryExpirationNotification(DirectoryExpirationNotificationMessage message);

	void SaveUserDataMigrationNotification(UserDataMigrationNotificationRequest request);

	/// <summary>
	/// Takes userId separately from currentUser, so the user whose settings are read need not be
	/// the caller.
	/// </summary>
	UserNotificationSettings GetUserNotificationSettings(long userId, User currentUser);

	void SaveUserNotificationSettings(SaveUserNotificationSettingsRequest request, User currentUser);

	/// <summary>
	/// externalLinkUrl defaults to null when omitted.
	/// </summary>
	void NotifyDlpScanResult(FileDlpProcessingEntity item, string externalLinkUrl = null);
}
