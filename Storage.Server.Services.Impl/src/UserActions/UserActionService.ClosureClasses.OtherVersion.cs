/*
 * Turns stored user-action JSON records into export rows and description text. ExportItemFiller
 * has one method per kind of record. Each method writes the record's entity id to the row's
 * ObjectId as an invariant-culture string and builds the row's Page link through UserActionsHelper
 * with the enclosing service's message settings service. A few methods also set User, the period
 * bounds or the old and new values. DescriptionFormatter<T> fills a composite format template
 * supplied by the caller with names from a record, localizing directory names, entity type names
 * and access labels with its culture field. Each method guards its own reads of a null record with
 * null checks and passes the resulting nulls on to the helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;
public sealed partial class UserActionService : IUserActionService, IDisposable
{
	private sealed partial class ExportItemFiller
	{
		/// <summary>
		/// ObjectId and Page both come from the same document id, so a row with no document gets no
		/// object id and a page built from a null id.
		/// </summary>
		internal void FillDownloadDocument(DownloadDocumentUserActionJson json, UserActionExportItem item)
		{
			DocumentInfo document = json?.Document;
			long? objectId;
			if (document == null)
			{
				objectId = null;
			}
			else
			{
				long id = document.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture);
			item.Page = UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.Document?.Id);
		}

		/// <summary>
		/// Same document-id handling as the download filler, except that a missing document leaves
		/// ObjectId as an empty string rather than null.
		/// </summary>
		internal void FillUploadDocument(UploadDocumentUserActionJson json, UserActionExportItem item)
		{
			DocumentInfo document = json?.Document;
			long? objectId;
			if (document == null)
			{
				objectId = null;
			}
			else
			{
				long id = document.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.Document?.Id);
		}

		/// <summary>
		/// The object id is the document, but the page is built from the share link, so the row
		/// points at the link the download went through.
		/// </summary>
		internal void FillDownloadDocumentByLink(DownloadDocumentByLinkUserActionJson json, UserActionExportItem item)
		{
			DocumentInfo document = json?.Document;
			long? objectId;
			if (document == null)
			{
				objectId = null;
			}
			else
			{
				long id = document.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetLinkUrl(service._messageSettingsService, json?.Link);
		}

		internal void FillDocumentOpen(DocumentOpenUserActionJson json, UserActionExportItem item)
		{
			DocumentInfo document = json?.Document;
			long? objectId;
			if (document == null)
			{
				objectId = null;
			}
			else
			{
				long id = document.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetLinkUrl(service._messageSettingsService, json?.Link);
			// An anonymous open replaces whatever User the caller set on the row with the
			// localized anonymous label for the filler's culture; a false or missing flag leaves
			// User unchanged.
			if (json?.IsAnonymous == true)
			{
				item.User = DocumentMonitoringTexts.Anonymous(culture);
			}
		}

		/// <summary>
		/// Reads the record's plain DocumentId rather than a nested document object, so any
		/// non-null record yields a numeric ObjectId.
		/// </summary>
		internal void FillDocumentEdit(DocumentEditUserActionJson json, UserActionExportItem item)
		{
			long? objectId;
			if (json == null)
			{
				objectId = null;
			}
			else
			{
				long documentId = json.DocumentId;
				objectId = documentId;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.DocumentId);
			if (json?.IsAnonymous == true)
			{
				item.User = DocumentMonitoringTexts.Anonymous(culture);
			}
		}

		internal void FillDocumentCollaboration(DocumentCollaborationUserActionJson json, UserActionExportItem item)
		{
			long? objectId;
			if (json == null)
			{
				objectId = null;
			}
			else
			{
				long documentId = json.DocumentId;
				objectId = documentId;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.DocumentId);
			// Period bounds are copied unchanged and become null when the record is null.
			item.PeriodStart = json?.PeriodStart;
			item.PeriodEnd = json?.PeriodEnd;
			string separator = ", ";
			string[] participantNames;
			if (json == null)
			{
				participantNames = null;
			}
			else
			{
				List<DocumentCollaborationParticipantJson> participants = json.Participants;
				participantNames = participants?.Select((DocumentCollaborationParticipantJson x) => x.UserName).ToArray();
			}
			// A null record and a null participant list both fall back to an empty array, so the
			// join below never receives null.
			if (participantNames == null)
			{
				participantNames = Array.Empty<string>();
			}
			string text = string.Join(separator, participantNames);
			// User is replaced only when the joined names contain visible text. Example:
			// participants [A, B] give "A, B"; an empty list gives "" and keeps the existing User;
			// [null, B] gives ", B", because a null name joins as empty.
			if (!string.IsNullOrWhiteSpace(text))
			{
				item.User = text;
			}
		}

		/// <summary>
		/// ObjectId and Page both use the listed directory's id, with two levels of null checks:
		/// first the record, then its directory.
		/// </summary>
		internal void FillGetDocuments(GetDocumentsUserActionJson json, UserActionExportItem item)
		{
			long? objectId;
			if (json == null)
			{
				objectId = null;
			}
			else
			{
				DocumentDirectoryDataModel directory = json.Directory;
				long? directoryId;
				if (directory == null)
				{
					directoryId = null;
				}
				else
				{
					long id = directory.Id;
					directoryId = id;
				}
				objectId = directoryId;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetFolderUrl(service._messageSettingsService, json?.Directory?.Id);
		}

		internal void FillRestoreDirectory(RestoreDirectoryUserActionJson json, UserActionExportItem item)
		{
			// The restored directory's id is both the object id and the folder page id.
			DocumentDirectory directory = json?.Directory;
			long? objectId;
			if (directory == null)
			{
				objectId = null;
			}
			else
			{
				long id = directory.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetFolderUrl(service._messageSettingsService, json?.Directory?.Id);
		}

		/// <summary>
		/// Identifies the row by the moved document and links to that document's page.
		/// </summary>
		internal void FillMoveDocument(MoveDocumentUserActionJson json, UserActionExportItem item)
		{
			DocumentInfo document = json?.Document;
			long? objectId;
			if (document == null)
			{
				objectId = null;
			}
			else
			{
				long id = document.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.Document?.Id);
		}

		/// <summary>
		/// The id of the record's FromUser is used for both ObjectId and the id passed to
		/// GetFolderUrl.
		/// </summary>
		internal void FillDeleteUser(DeleteUserUserActionJson json, UserActionExportItem item)
		{
			User fromUser = json?.FromUser;
			long? objectId;
			if (fromUser == null)
			{
				objectId = null;
			}
			else
			{
				long id = fromUser.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetFolderUrl(service._messageSettingsService, json?.FromUser?.Id);
		}

		/// <summary>
		/// Same FromUser-based id and page handling as the delete-user filler.
		/// </summary>
		internal void FillBlockUser(BlockUserUserActionJson json, UserActionExportItem item)
		{
			User fromUser = json?.FromUser;
			long? objectId;
			if (fromUser == null)
			{
				objectId = null;
			}
			else
			{
				long id = fromUser.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetFolderUrl(service._messageSettingsService, json?.FromUser?.Id);
		}

		internal void FillCustomer(UserActionJsonBase json, UserActionExportItem item)
		{
			// EntityType is set to Customer regardless of what the caller already put on the row.
			item.EntityType = EntityTypes.Customer;
			string objectId;
			if (json == null)
			{
				objectId = null;
			}
			else
			{
				long? customerId = json.CustomerId;
				objectId = customerId?.ToString(CultureInfo.InvariantCulture);
			}
			// A missing record and a missing CustomerId both give an empty ObjectId.
			item.ObjectId = objectId ?? string.Empty;
			string page;
			// Page stays empty unless a customer id exists, and the id is unwrapped before
			// GetFolderUrl is called.
			if (json != null && json.CustomerId.HasValue)
			{
				IMessageSettingsService messageSettingsService = service._messageSettingsService;
				long value = json.CustomerId.Value;
				page = UserActionsHelper.GetFolderUrl(messageSettingsService, value);
			}
			else
			{
				page = string.Empty;
			}
			item.Page = page;
			// The scalar old and new values are the defaults; the keyed collections below override
			// them when they have entries.
			item.OldValue = json?.OldValue;
			item.NewValue = json?.NewValue;
			if (json != null && json.OldValues.FastAny())
			{
				// Each entry becomes Key=values, with values separated by spaces and entries by
				// commas. Example: a single entry Access with [read, write] gives "Access=read
				// write". The key prints as its enum name.
				item.OldValue = string.Join(",", json.OldValues.Select((KeyValuePair<UserActionJsonValueKeys, List<string>> y) => $"{y.Key}={string.Join(" ", y.Value)}"));
			}
			if (json != null && json.NewValues.FastAny())
			{
				item.NewValue = string.Join(",", json.NewValues.Select((KeyValuePair<UserActionJsonValueKeys, List<string>> y) => $"{y.Key}={string.Join(" ", y.Value)}"));
			}
		}

		internal void FillDirectory(DirectoryUserActionJson json, UserActionExportItem item)
		{
			long? objectId;
			if (json == null)
			{
				objectId = null;
			}
			else
			{
				// A non-null record always carries a directory id, which feeds both ObjectId and
				// the folder page.
				long directoryId = json.DirectoryId;
				objectId = directoryId;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetFolderUrl(service._messageSettingsService, json?.DirectoryId);
		}

		internal void FillDocument(DocumentUserActionJson json, UserActionExportItem item)
		{
			// Generic document records share the download filler's id source but leave an empty
			// ObjectId when there is no document.
			DocumentInfo document = json?.Document;
			long? objectId;
			if (document == null)
			{
				objectId = null;
			}
			else
			{
				long id = document.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.Document?.Id);
		}

		internal void FillAddEvent(AddEventUserActionJson json, UserActionExportItem item)
		{
			EventDetail eventDetail = json?.Event;
			long? objectId;
			if (eventDetail == null)
			{
				objectId = null;
			}
			else
			{
				long id = eventDetail.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			// The event URL needs both the event id and its start date; with no event, both are
			// passed as null.
			item.Page = UserActionsHelper.GetEventUrl(service._messageSettingsService, json?.Event?.Id, json?.Event?.StartDate);
		}

		internal void FillDirectoryOpenUid(DirectoryOpenUidUserActionJson json, UserActionExportItem item)
		{
			long? objectId;
			if (json == null)
			{
				objectId = null;
			}
			else
			{
				// ObjectId comes from the request's current entry, while Page uses the link's
				// entity id, so the two can name different objects.
				long id = json.Request.Current.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetFolderUrl(service._messageSettingsService, json?.Link.EntityId);
		}

		internal void FillProjectFlexibleTableLink(ProjectFlexibleTableLinkUserActionJson json, UserActionExportItem item)
		{
			ProjectFlexibleTableLink link = json?.Link;
			long? objectId;
			if (link == null)
			{
				objectId = null;
			}
			else
			{
				long id = link.Id;
				objectId = id;
			}
			item.ObjectId = objectId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			// ObjectId is the link's own id, but the page points at the project named by the
			// link's ProjectId.
			item.Page = UserActionsHelper.GetProjectUrl(service._messageSettingsService, json?.Link?.ProjectId);
		}

		internal void FillAssignCategory(AssignCategoryUserActionJson json, UserActionExportItem item)
		{
			// A null json yields an empty ObjectId, as in the other fillers.
			item.ObjectId = json?.CategoryId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			// Page depends on the EntityType already set on the row. Document rows get a document
			// URL, folder rows a folder URL and any other type an empty page. Both URL branches
			// use the record's EntityId.
			item.Page = ((item != null && item.EntityType == EntityTypes.Document) ? UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.EntityId) : ((item != null && item.EntityType == EntityTypes.Folder) ? UserActionsHelper.GetFolderUrl(service._messageSettingsService, json?.EntityId) : string.Empty));
		}
	}

	private sealed partial class DescriptionFormatter<T> where T : UserActionJsonBase
	{
		/// <summary>
		/// Culture string for every localized piece (directory names, entity type names, access
		/// labels); the templates themselves are formatted with the invariant culture.
		/// </summary>
		public string culture;

		/// <summary>
		/// Action type handed to JoinEntityNames when the share formatters build their entity list.
		/// </summary>
		public UserActionType type;

		/// <summary>
		/// Enclosing service; here it is used only for GetAccessLocalized.
		/// </summary>
		public UserActionService service;

		internal string FormatAddDocument(AddDocumentUserActionJson json, string template)
		{
			// The document name falls back to the request's name when the record has none.
			string name = json?.Name ?? json?.Request?.Name;
			string requestDirectoryId;
			if (json == null)
			{
				requestDirectoryId = null;
			}
			else
			{
				AddDocumentUserActionJson request = json.Request;
				if (request == null)
				{
					requestDirectoryId = null;
				}
				else
				{
					// A request without a DirectoryId formats as "0", so when DirectoryName is
					// missing the directory argument becomes the string 0 rather than null.
					requestDirectoryId = request.DirectoryId.GetValueOrDefault().ToString();
				}
			}
			// The template receives {0}, the document name, and {1}, the localized directory
			// label.
			return string.Format(CultureInfo.InvariantCulture, template, name, UserActionService.LocalizeDirectoryName(json?.DirectoryName ?? requestDirectoryId, culture));
		}

		internal string FormatAddLink(AddLinkUserActionJson json, string template)
		{
			// {0} is the localized entity type of the link, null when there is no link; {1} is the
			// record's name.
			return string.Format(CultureInfo.InvariantCulture, template, (json?.Link == null) ? null : UserActionsHelper.EntityTypeName(json.Link.EntityType, culture), json?.Name);
		}

		internal string FormatGetDocuments(GetDocumentsUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(json?.Directory?.Name, culture));
		}

		internal string FormatUploadDocument(UploadDocumentUserActionJson json, string template)
		{
			// {0} is the uploaded document's name and {1} its localized directory name; unlike the
			// delete formatter, there is no id fallback.
			return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, UserActionService.LocalizeDirectoryName(json?.DirectoryName, culture));
		}

		internal string FormatDeleteDocument(DeleteDocumentUserActionJson json, string template)
		{
			string name = json?.Name;
			string directoryName = json?.DirectoryName;
			if (directoryName == null)
			{
				// When no directory name was stored, the directory id in invariant digits is
				// localized instead; with neither, null is passed. Example: DirectoryId 42 with no
				// name gives "42".
				long? directoryId = json?.DirectoryId;
				directoryName = directoryId?.ToString(CultureInfo.InvariantCulture);
			}
			return string.Format(CultureInfo.InvariantCulture, template, name, UserActionService.LocalizeDirectoryName(directoryName, culture));
		}

		/// <summary>
		/// Builds "{0}=shared entities, {1}=recipient names" and appends the localized access level
		/// when the new values carry one.
		/// </summary>
		internal string FormatShareLocalized(EntityShareUserActionJson json, string template)
		{
			List<string> userNames;
			if (json == null)
			{
				userNames = null;
			}
			else
			{
				List<UserActionEntity> users = json.Users;
				userNames = users?.Select((UserActionEntity x) => x.Name).ToList();
			}
			List<string> names = userNames ?? new List<string>();
			List<string> list = names ?? new List<string>();
			IEnumerable<string> collection;
			if (json == null)
			{
				collection = null;
			}
			else
			{
				List<UserActionEntity> roles = json.Roles;
				collection = roles?.Select((UserActionEntity x) => x.Name);
			}
			collection = collection ?? new List<string>();
			list.AddRange(collection);
			// Argument {1} is the user names only; role names are appended to list, which is the
			// same instance as names (names is never null), so after AddRange the join also includes
			// roles. Example: users [A], roles [R] gives "A,R".
			string text = string.Format(CultureInfo.InvariantCulture, template, UserActionService.JoinEntityNames(json?.Entities, type, culture), string.Join(",", names));
			// When no entry has the Access key, FirstOrDefault yields a pair with a null list, so
			// the check below adds no suffix.
			KeyValuePair<UserActionJsonValueKeys, List<string>>? keyValuePair = json?.NewValues?.FirstOrDefault((KeyValuePair<UserActionJsonValueKeys, List<string>> x) => x.Key == UserActionJsonValueKeys.Access);
			if (keyValuePair?.Value?.FirstOrDefault() != null)
			{
				// Only the first access value is used. Example: Access [X, Y] appends " (" plus
				// the localized X plus ")".
				text = text + " (" + service.GetAccessLocalized(keyValuePair.Value.Value.First(), culture) + ")";
			}
			return text;
		}

		/// <summary>
		/// Builds the same arguments as FormatShareLocalized, so role names again reach names
		/// through the shared list. The access value, however, is appended as stored instead of
		/// localized.
		/// </summary>
		internal string FormatShare(EntityShareUserActionJson json, string template)
		{
			List<string> userNames;
			if (json == null)
			{
				userNames = null;
			}
			else
			{
				List<UserActionEntity> users = json.Users;
				userNames = users?.Select((UserActionEntity x) => x.Name).ToList();
			}
			List<string> names = userNames ?? new List<string>();
			List<string> list = names ?? new List<string>();
			IEnumerable<string> collection;
			if (json == null)
			{
				collection = null;
			}
			else
			{
				List<UserActionEntity> roles = json.Roles;
				collection = roles?.Select((UserActionEntity x) => x.Name);
			}
			collection = collection ?? new List<string>();
			list.AddRange(collection);
			string text = string.Format(CultureInfo.InvariantCulture, template, UserActionService.JoinEntityNames(json?.Entities, type, culture), string.Join(",", names));
			KeyValuePair<UserActionJsonValueKeys, List<string>>? keyValuePair = json?.NewValues?.FirstOrDefault((KeyValuePair<UserActionJsonValueKeys, List<string>> x) => x.Key == UserActionJsonValueKeys.Access);
			if (keyValuePair?.Value?.FirstOrDefault() != null)
			{
				text = $"{text} ({keyValuePair.Value.Value.First()})";
			}
			return text;
		}

		internal string FormatDirectoryWithParent(DirectoryUserActionJson json, string template)
		{
			// For a delete-directory record, the nested Directory's name wins over Name; other
			// records use Name.
			string directoryName = (json as DeleteDirectoryUserActionJson)?.Directory?.Name ?? json?.Name;
			// A missing parent name becomes an empty string before localizing, while a missing
			// directory name is passed as null.
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(directoryName, culture), UserActionService.LocalizeDirectoryName(json?.ParentName ?? string.Empty, culture));
		}

		internal string FormatDirectory(DirectoryUserActionJson json, string template)
		{
			string directoryName = (json as DeleteDirectoryUserActionJson)?.Directory?.Name ?? json?.Name;
			// Single-placeholder variant: {0} is the directory name chosen as above.
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(directoryName, culture));
		}

		internal string FormatDirectoryRename(DirectoryUserActionJson json, string template)
		{
			string directoryName = (json as DeleteDirectoryUserActionJson)?.Directory?.Name ?? json?.Name;
			// {0} is the current name chosen as above and {1} the localized NewName, which may be
			// null.
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(directoryName, culture), UserActionService.LocalizeDirectoryName(json?.NewName, culture));
		}
	}
}
