/*
 * Extension methods that build localized entity type names and absolute web links for entities and
 * notifications, and that classify user action types by module. Every URL builder reads a base
 * address from IMessageSettingsService by key, then appends a fixed path and an id; most builders
 * write a null id as 0. The two GetEntityUrl overloads only choose a builder, so changing one
 * builder's path changes every notification or entity link routed to it. EntityTypeName reads from
 * one static table that is built once and afterwards only read.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Services.UserActions
{
	public static class UserActionsHelper
	{
		/// <summary>
		/// The outer key is a culture constant and the inner key an entity type. Only Calendar,
		/// Directory, Document, Event, File, Role, Project and MailAttach have names, so every
		/// other type goes to the fallback in EntityTypeName. A culture added here must use the
		/// exact key that NormalizeCulture returns, or lookups for it will always miss.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<EntityTypes, string>> EntityTypeNames = new() {
			[CultureConst.Ru] = new Dictionary<EntityTypes, string>
			{
				{EntityTypes.Calendar, "Календарь"},
				{EntityTypes.Directory, "Папка"},
				{EntityTypes.Document, "Документ"},
				{EntityTypes.Event, "Событие"},
				{EntityTypes.File, "Файл"},
				{EntityTypes.Role, "Роль"},
				{EntityTypes.Project, "Проект"},
				{EntityTypes.MailAttach, "Вложение почты"}
			},
			[CultureConst.Th] = new Dictionary<EntityTypes, string>
			{
				{EntityTypes.Calendar, "ปฏิทิน"},
				{EntityTypes.Directory, "โฟลเดอร์"},
				{EntityTypes.Document, "เอกสาร"},
				{EntityTypes.Event, "กิจกรรม"},
				{EntityTypes.File, "ไฟล์"},
				{EntityTypes.Role, "บทบาท"},
				{EntityTypes.Project, "โครงการ"},
				{EntityTypes.MailAttach, "ไฟล์แนบอีเมล"}
			},
		};

		public static string EntityTypeName(this EntityTypes type, string culture)
		{
			// Only the normalized form is used, for both the table lookup and the fallback
			// decision, so the result depends on what NormalizeCulture returns rather than on the
			// raw argument.
			var normalizedCulture = culture.NormalizeCulture();
			// Both lookups must succeed; a listed culture paired with an unlisted type, such as
			// Rooms, still goes to the fallback.
			if (EntityTypeNames.TryGetValue(normalizedCulture, out var typeNames) && typeNames.TryGetValue(type, out var name))
				return name;
			// For any culture other than the default, the fallback is the enum name, so Rooms in
			// an unlisted culture gives "Rooms". For the default culture the result is an empty
			// string.
			return normalizedCulture != CultureConst.Default ? type.ToString() : string.Empty;
		}

		/// <summary>
		/// Routes a notification type to the folder, document, project or rooms builder; any
		/// unmatched type returns an empty string rather than throwing. The id passes through
		/// unchanged, so a null id gives an empty document link but a link ending in /0 from the
		/// other three builders.
		/// </summary>
		public static string GetEntityUrl(
			this IMessageSettingsService messageSettingsService,
			UserNotificationType type, long? id)
		{
			switch (type)
			{
				// Folder-level notifications, including file uploads and deletions inside the
				// folder, link to the folder page.
				case UserNotificationType.Folder or UserNotificationType.FolderFileUploaded or UserNotificationType.FolderFileDeleted:
					return messageSettingsService.GetFolderUrl(id);
				// Document-level notifications, including access changes and check-in, check-out,
				// restore and delete of the document's file, all link to the document page, which
				// is empty for a null id.
				case UserNotificationType.Document or UserNotificationType.DocumentFileUploaded
					or UserNotificationType.DocumentDeleted or UserNotificationType.DocumentReadAccessChanged
					or UserNotificationType.DocumentUpdateAccessChanged or UserNotificationType.DocumentFullAccessChanged
					or UserNotificationType.DocumentFileCheckedIn or UserNotificationType.DocumentFileCheckedOut or
					UserNotificationType.DocumentFileRestored or UserNotificationType.DocumentFileCancelCheckedOut
					or UserNotificationType.DocumentFileDeleted:
					return messageSettingsService.GetDocumentUrl(id);
				case UserNotificationType.Project:
					return messageSettingsService.GetProjectUrl(id);
				case UserNotificationType.Rooms:
					return messageSettingsService.GetRoomsUrl(id);
				default:
					return string.Empty;
			}
		}
		/// <summary>
		/// Same dispatch keyed by entity type. Only Event uses dateTime, which defaults to null and
		/// then renders as DateTime.MinValue. Types such as File, Role or Calendar return an empty
		/// string, so callers that need a role link must call GetRoleUrl directly.
		/// </summary>
		public static string GetEntityUrl(
			this IMessageSettingsService messageSettingsService,
			EntityTypes type, long? id, DateTime? dateTime = default)
		{
			switch (type)
			{
				case EntityTypes.Directory:
					return messageSettingsService.GetFolderUrl(id);
				case EntityTypes.Document:
					return messageSettingsService.GetDocumentUrl(id);
				case EntityTypes.Project:
					return messageSettingsService.GetProjectUrl(id);
				case EntityTypes.Rooms:
					return messageSettingsService.GetRoomsUrl(id);
				case EntityTypes.Event:
					return messageSettingsService.GetEventUrl(id, dateTime);
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// task is inserted as given, without URL encoding; a null task leaves the link ending in
		/// /issues/.
		/// </summary>
		public static string GetProjectTaskUrl(
			this IMessageSettingsService messageSettingsService, string task)
		{
			// An extension method can be called on a null receiver, so the service is checked
			// before any key lookup.
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			return $"{messageSettingsService.GetByKey(MessageKeys.ProjectsUrl)}/issues/{task}";
		}
		
		/// <summary>
		/// Example: sprintId 42 gives {ProjectsUrl}/sprints/list/42.
		/// </summary>
		public static string GetProjectSprintUrl(
			this IMessageSettingsService messageSettingsService, long sprintId)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			return $"{messageSettingsService.GetByKey(MessageKeys.ProjectsUrl)}/sprints/list/{sprintId}";
		}

		public static string GetDocumentUrl(this IMessageSettingsService messageSettingsService, long? id)
		{
			// id is checked before the service, so a null id returns an empty string even when the
			// service itself is null.
			if (!id.HasValue)
				return string.Empty;
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// Example: id 15 produces {SiteUrl}/doc.html?id=15, because a nullable long with a
			// value interpolates as that value.
			return $"{messageSettingsService.GetByKey(MessageKeys.SiteUrl)}/doc.html?id={id}";
		}
		
		public static string GetDocumentDownloadUrl(this IMessageSettingsService messageSettingsService, long documentId, long fileId)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// This is the only builder that reads its base through GetDefault, passing
			// SiteUrlDefault and null, so the base address follows that call's fallback handling
			// rather than plain GetByKey.
			var baseUrl = messageSettingsService.GetDefault(MessageKeys.SiteUrl, MessageKeys.SiteUrlDefault, null);
			// Example: documentId 7 with fileId 3 gives
			// {base}/api/v1/Documents/Download?id=7&fileId=3.
			return $"{baseUrl}/api/v1/Documents/Download?id={documentId}&fileId={fileId}";
		}

		public static string GetFolderUrl(this IMessageSettingsService messageSettingsService, long? id)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// A null id becomes 0, so the result is {SiteUrl}/docs/0 rather than an empty string.
			return $"{messageSettingsService.GetByKey(MessageKeys.SiteUrl)}/docs/{id ?? 0}";
		}

		public static string GetProfileUrl(
			this IMessageSettingsService messageSettingsService, long? id)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// Profile links use the admin base address, not the site base.
			return $"{messageSettingsService.GetByKey(MessageKeys.AdminUrl)}/profile/{id ?? 0}";
		}

		public static string GetProjectUrl(
			this IMessageSettingsService messageSettingsService, long? id)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// Project links sit under the projects base at /folders/{id}, with null written as 0.
			return $"{messageSettingsService.GetByKey(MessageKeys.ProjectsUrl)}/folders/{id ?? 0}";
		}

		public static string GetCustomerUrl(
			this IMessageSettingsService messageSettingsService, long? id)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// Customer links share the projects base and use /organizations/{id}.
			return $"{messageSettingsService.GetByKey(MessageKeys.ProjectsUrl)}/organizations/{id ?? 0}";
		}

		public static string GetLinkUrl(
			this IMessageSettingsService messageSettingsService, LinkItem link)
		{
			// The link is checked before the service, so a null link returns an empty string even
			// when the service is null.
			if (link == null)
				return string.Empty;
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// Permanently active links use the short /link/{Uid} form. Every other lifetime joins
			// Uid and EntityId with an underscore after doc.html?, so Uid abc with EntityId 9
			// gives doc.html?abc_9.
			return link.LifeTime == LinkLifeTimeType.PermanentlyActive
				? $"{messageSettingsService.GetByKey(MessageKeys.SiteUrl)}/link/{link.Uid}"
				: $"{messageSettingsService.GetByKey(MessageKeys.SiteUrl)}/doc.html?{link.Uid}_{link.EntityId}";
		}

		public static string GetRoleUrl(
			this IMessageSettingsService messageSettingsService, long? id)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// Role links use the admin base address at /roles/{id}, with null written as 0.
			return $"{messageSettingsService.GetByKey(MessageKeys.AdminUrl)}/roles/{id ?? 0}";
		}

		public static string GetRoomsUrl(
			this IMessageSettingsService messageSettingsService, long? id)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// Room links sit under the site base at /rooms/{id}, with null written as 0.
			return $"{messageSettingsService.GetByKey(MessageKeys.SiteUrl)}/rooms/{id ?? 0}";
		}
		public static string GetEventUrl(
			this IMessageSettingsService messageSettingsService, long? id, DateTime? dateTime)
		{
			ArgumentNullException.ThrowIfNull(messageSettingsService, nameof(messageSettingsService));
			// A null dateTime becomes DateTime.MinValue. The round-trip "o" format is
			// culture-independent, so the date segment is the same on any server culture.
			return $"{messageSettingsService.GetByKey(MessageKeys.CalendarUrl)}/event/{id ?? 0}/{dateTime.GetValueOrDefault():o}";
		}

		/// <summary>
		/// Classifies an action type into a module through pattern groups; any type not listed maps
		/// to Modules.None, so a new action type stays unclassified until it is added to a group. A
		/// switch expression takes the first matching arm, so a type added to two arms only ever
		/// reaches the earlier one.
		/// </summary>
		public static Modules GetModule(this UserActionType type)
			=> type switch
			{
				UserActionType.Login or
					UserActionType.CreateUser or
					UserActionType.AttachImageToUserProfile or
					UserActionType.EditUserSecurity or
					UserActionType.CreateGroup or
					UserActionType.UpdateUserPasswordWithoutOldPassword or
					UserActionType.UpdateUserPassword or
					UserActionType.UpdatedUserDepartments or
					UserActionType.UpdatedUserAdministrationDepartments or
					UserActionType.UpdatedUserAssistants or
					UserActionType.UpdatedAssistantUsers or
					UserActionType.UpdatedUserSubordinates or
					UserActionType.ChangeGroupAccessRights or
					UserActionType.ChangeGroupAccessRightsBulk or
					UserActionType.OpenProfile or
					UserActionType.JobError or
					UserActionType.DownloadDocument or
					UserActionType.Impersonation => Modules.Administration,
				UserActionType.AddDocumentMessage or
					UserActionType.CreateEvent or
					UserActionType.EditEvent or
					UserActionType.Call or
					UserActionType.SendEmail => Modules.Calendar,
				UserActionType.UploadDocument => Modules.Documents,
				UserActionType.ChatViewed => Modules.Chat,
				UserActionType.CreateReport or
					UserActionType.UpdateReport or
					UserActionType.AddProjectFlexibleTableLink or
					UserActionType.DeleteProjectFlexibleTableLink or
					UserActionType.OpenProject or
					UserActionType.CreateProject or
					UserActionType.UpdatedProject or
					UserActionType.CreateProjectTask or
					UserActionType.UpdatedProjectTask or
					UserActionType.CreateProjectSprint or
					UserActionType.StartProjectSprint or
					UserActionType.CompleteProjectSprint or
					UserActionType.CreateEpic or
					UserActionType.UpdatedEpic or
					UserActionType.CreateProjectTag or
					UserActionType.UpdatedProjectTag => Modules.Projects,
				_ => Modules.None
			};
	}
}
