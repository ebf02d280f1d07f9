/*
 * Turns stored user-action records into display text and export fields. Each Format method reads
 * names from one record type, sends directory names through LocalizeDirectoryName with the
 * formatter's culture, and fills a composite template with invariant-culture string.Format, so
 * placeholder order follows argument order. Record access is null-conditional throughout, and
 * string.Format writes a null argument as empty text. ExportItemFiller sets an export item's
 * object id and project page from a flexible-table link record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class UserActionService : IUserActionService, IDisposable
{
	private sealed partial class ExportItemFiller
	{
		internal void FillProjectFlexibleTableLinkItem(ProjectFlexibleTableLinkUserActionJson json, UserActionExportItem item)
		{
			// If the record or its link is null, the chain yields null and the id becomes empty;
			// otherwise the id is formatted with invariant culture, so the text does not depend on
			// the server's locale.
			item.ObjectId = json?.Link?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
			item.Page = UserActionsHelper.GetProjectUrl(service._messageSettingsService, json?.Link?.ProjectId);
		}
	}

	private sealed class TemplateFormatter<T> where T : UserActionJsonBase
	{
		/// <summary>
		/// Culture passed to every directory-name and entity-type localization, so it must be set
		/// before any Format method runs.
		/// </summary>
		public string culture;

		/// <summary>
		/// Owning service, read by FormatEntityShare to localize access names.
		/// </summary>
		public UserActionService service;

		internal string FormatAddDocument(AddDocumentUserActionJson json, string template)
		{
			string name = json?.Name ?? json?.Request?.Name;
			// Falls back to the request's directory id as text. A request with no id gives "0"
			// through GetValueOrDefault, while a missing request leaves the name null.
			string directoryName = json?.DirectoryName ?? json?.Request?.DirectoryId.GetValueOrDefault().ToString();
			return string.Format(CultureInfo.InvariantCulture, template, name, UserActionService.LocalizeDirectoryName(directoryName, culture));
		}

		internal string FormatAddLink(AddLinkUserActionJson json, string template)
		{
			LinkItem link = json?.Link;
			// A record without a link gives a null type name, which string.Format writes as empty
			// text.
			string entityTypeName = link == null ? null : UserActionsHelper.EntityTypeName(link.EntityType, culture);
			return string.Format(CultureInfo.InvariantCulture, template, entityTypeName, json?.Name);
		}

		internal string FormatGetDocuments(GetDocumentsUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(json?.Directory?.Name, culture));
		}

		internal string FormatUploadDocument(UploadDocumentUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, UserActionService.LocalizeDirectoryName(json?.DirectoryName, culture));
		}

		internal string FormatDeleteDocument(DeleteDocumentUserActionJson json, string template)
		{
			// Falls back to the numeric directory id, formatted with invariant culture, when no
			// directory name was recorded.
			string directoryName = json?.DirectoryName ?? json?.DirectoryId.ToString(CultureInfo.InvariantCulture);
			return string.Format(CultureInfo.InvariantCulture, template, json?.Name, UserActionService.LocalizeDirectoryName(directoryName, culture));
		}

		internal string FormatEntityShare(EntityShareUserActionJson json, string template)
		{
			// Recipients list users first, then roles, with each part empty when absent; users A
			// and B with role R join to "A,B,R". Entities are likewise comma-joined without
			// spaces.
			List<string> recipients = json?.Users?.Select(x => x.Name).ToList() ?? new List<string>();
			recipients.AddRange(json?.Roles?.Select(x => x.Name) ?? new List<string>());
			string entities = string.Join(",", json?.Entities?.Select(x => x.Name) ?? Array.Empty<string>());
			string result = string.Format(CultureInfo.InvariantCulture, template, entities, string.Join(",", recipients));
			// The lifted access makes the pair nullable, and a sequence with no Access key yields
			// a default pair whose value list is null, so both cases skip the suffix.
			KeyValuePair<UserActionJsonValueKeys, List<string>>? access = json?.NewValues?.FirstOrDefault(x => x.Key == UserActionJsonValueKeys.Access);
			if (access?.Value?.FirstOrDefault() != null)
			{
				// Only the first access value is localized and appended in parentheses after the
				// formatted text.
				result = result + " (" + service.GetAccessLocalized(access.Value.Value.First(), culture) + ")";
			}
			return result;
		}

		internal string FormatDirectoryWithParent(DirectoryUserActionJson json, string template)
		{
			// The cast is a safe one, so any other DirectoryUserActionJson subtype uses Name; a
			// delete record's nested name is preferred, and a missing nested name falls back to
			// Name.
			string name = (json as DeleteDirectoryUserActionJson)?.Directory?.Name ?? json?.Name;
			// A null parent name becomes empty text before localization, unlike
			// FormatDirectoryInParent, which passes null through.
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(name, culture), UserActionService.LocalizeDirectoryName(json?.ParentName ?? string.Empty, culture));
		}

		internal string FormatDirectory(DirectoryUserActionJson json, string template)
		{
			// Same cast as above: a non-delete directory record uses Name.
			string name = (json as DeleteDirectoryUserActionJson)?.Directory?.Name ?? json?.Name;
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(name, culture));
		}

		internal string FormatRenameDirectory(DirectoryUserActionJson json, string template)
		{
			string name = (json as DeleteDirectoryUserActionJson)?.Directory?.Name ?? json?.Name;
			// The old name goes to placeholder 0 and the new name to placeholder 1, both
			// localized.
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(name, culture), UserActionService.LocalizeDirectoryName(json?.NewName, culture));
		}

		internal string FormatMoveDocument(MoveDocumentUserActionJson json, string template)
		{
			// Placeholders are the document name, the old directory and the new directory;
			// FormatMoveDocumentTo drops the old directory.
			return string.Format(CultureInfo.InvariantCulture, template, json?.OriginDocumentName, UserActionService.LocalizeDirectoryName(json?.OldDirectory?.Name, culture), UserActionService.LocalizeDirectoryName(json?.NewDirectory?.Name, culture));
		}

		internal string FormatMoveDocumentTo(MoveDocumentUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, json?.OriginDocumentName, UserActionService.LocalizeDirectoryName(json?.NewDirectory?.Name, culture));
		}

		internal string FormatDirectoryWithParentAndTarget(DirectoryUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(json?.Name, culture), UserActionService.LocalizeDirectoryName(json?.ParentName, culture), UserActionService.LocalizeDirectoryName(json?.ToDirectoryName, culture));
		}

		internal string FormatRestoreDirectory(RestoreDirectoryUserActionJson json, string template)
		{
			// Placeholder 0 is the nested Directory name and placeholder 1 the nested ToDirectory
			// name, both localized.
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(json?.Directory?.Name, culture), UserActionService.LocalizeDirectoryName(json?.ToDirectory?.Name, culture));
		}

		internal string FormatDirectoryInParent(DirectoryUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(json?.Name, culture), UserActionService.LocalizeDirectoryName(json?.ParentName, culture));
		}

		internal string FormatDocumentWithNewName(DocumentUserActionJson json, string template)
		{
			// Document names are passed as recorded, and only the target directory name goes
			// through localization.
			return string.Format(CultureInfo.InvariantCulture, template, json?.Name, json?.NewName, UserActionService.LocalizeDirectoryName(json?.ToDirectoryName, culture));
		}

		internal string FormatDirectoryToTarget(DirectoryUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(json?.Name, culture), UserActionService.LocalizeDirectoryName(json?.ToDirectoryName, culture));
		}

		internal string FormatDirectoryArchive(DirectoryUserActionJson json, string template)
		{
			// The archive name comes first and, like document names in these methods, is not
			// localized.
			return string.Format(CultureInfo.InvariantCulture, template, json?.ArchiveName, UserActionService.LocalizeDirectoryName(json?.Name, culture), UserActionService.LocalizeDirectoryName(json?.ToDirectoryName, culture));
		}

		internal string FormatDocumentArchive(DocumentUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, json?.ArchiveName, json?.Document?.Name, UserActionService.LocalizeDirectoryName(json?.ToDirectoryName, culture));
		}

		internal string FormatDocumentToTarget(DocumentUserActionJson json, string template)
		{
			return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, UserActionService.LocalizeDirectoryName(json?.ToDirectoryName, culture));
		}

		internal string FormatDirectoryWithArchive(DirectoryUserActionJson json, string template)
		{
			// Here the directory name is the first placeholder and the unlocalized archive name
			// the second.
			return string.Format(CultureInfo.InvariantCulture, template, UserActionService.LocalizeDirectoryName(json?.Name, culture), json?.ArchiveName);
		}
	}
}
