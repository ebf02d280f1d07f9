/*
 * Turns a stored user action into a readable, localized one-line description. A switch on the
 * action type picks the payload class to cast to and builds a formatter lambda. The lambda fills a
 * template with names taken from that payload, usually passing directory names through
 * LocalizeDirectoryName and the requested culture. GetDescription receives the cast payload, the
 * type, the culture and the formatter, and produces the text. Types with no matching case get an
 * empty string.
 */
#nullable enable
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
	public sealed partial class UserActionService
	{
		
		/// <summary>
		/// Generic over the payload base type so that callers can pass any action JSON. Culture is
		/// forwarded to every localization helper, while string.Format itself always uses
		/// InvariantCulture, so numeric and id arguments render the same way whatever the user's
		/// culture.
		/// </summary>
		private string GetUserActionDesc<T>(T action, UserActionType type, string? culture = null) where T : Storage.Server.Services.UserActions.Entities.UserActionJsonBase
		{
			// Each case casts with `as`, so a payload of the wrong class arrives in the lambda as
			// null. The null-conditional chains then pass null arguments, which string.Format
			// renders as empty text instead of throwing.
			switch (type)
			{
				case UserActionType.EventRestored:
				case UserActionType.EventDeleted:
					// Restored and deleted events share one formatter, and the event name fills
					// placeholder {0}.
					return GetDescription(action as DeleteCalendarUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Name));
				case UserActionType.DocumentRestored:
				case UserActionType.DocumentCreated:
					// The document name falls back from Name to Request.Name. The directory falls
					// back from DirectoryName to the request's DirectoryId turned into text. For
					// example, with DirectoryName null and Request.DirectoryId null,
					// GetValueOrDefault gives 0, so "0" is what gets localized.
					return GetDescription(action as AddDocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Name ?? json?.Request?.Name, LocalizeDirectoryName(json?.DirectoryName ?? json?.Request?.DirectoryId.GetValueOrDefault().ToString(), culture)));
				case UserActionType.AnnotationCreated:
				case UserActionType.AnnotationEdited:
				case UserActionType.AnnotationResolved:
					// Placeholder {0} gets the localized entity-type name only when Link is
					// present, otherwise null. Placeholder {1} gets the annotation name.
					return GetDescription(action as AddLinkUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Link is { } link ? UserActionsHelper.EntityTypeName(link.EntityType, culture) : null, json?.Name));
				case UserActionType.FavoriteAdded:
				case UserActionType.FavoriteDeleted:
				case UserActionType.FavoriteChangeComment:
				case UserActionType.FavoriteChangeSortOrder:
					// All four favorite operations describe the favorited entity by its name
					// alone.
					return GetDescription(action as AddDeleteFavoriteUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Entity?.Name));
				case UserActionType.GetDocumentFavorite:
					// The template is returned unchanged, because this type's description has no
					// placeholders to fill.
					return GetDescription(action as GetFavoriteUserActionJson, type, culture, (json, template) => template);
				case UserActionType.GetDocumentsDirectory:
					return GetDescription(action as GetDocumentsUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Directory?.Name, culture)));
				case UserActionType.GetDocumentInfo:
					return GetDescription(action as DownloadDocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name));
				case UserActionType.PostDocument:
					// The uploaded document name goes in {0} and the localized target directory in
					// {1}.
					return GetDescription(action as UploadDocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, LocalizeDirectoryName(json?.DirectoryName, culture)));
				case UserActionType.MoveDocumentToArchive:
				case UserActionType.DocumentRenamed:
				case UserActionType.DeleteDocumentVersion:
					return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name));
				case UserActionType.DocumentAutomaticConvert:
					// Automatic conversion adds the previous and new file ids as {1} and {2} after
					// the document name.
					return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.PrevFileId, json?.FileId));
				case UserActionType.PutDocument:
					return GetDescription(action as DocumentEditUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.DocumentName));
				case UserActionType.DocumentCollaborationSessionChanged:
					{
						// The collaboration description first tries the regular template path and
						// keeps its result only if it contains non-whitespace text.
						var doc = action as DocumentCollaborationUserActionJson;
						var templated = GetDescription(doc, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.DocumentName));
						if (!string.IsNullOrWhiteSpace(templated))
						{
							return templated;
						}

						// Fallback when the templated text is null, empty or whitespace. It
						// formats the fixed collaboration text from DocumentMonitoringTexts for
						// the same culture with the document name, so this type never yields an
						// empty description just because no template is available.
						return string.Format(
							CultureInfo.InvariantCulture,
							DocumentMonitoringTexts.Collaboration(culture),
							doc?.DocumentName);
					}
				case UserActionType.DirectoryDeletedPersistentlyWithDocuments:
				case UserActionType.DocumentDeletedPersistently:
					// DirectoryId is turned into invariant digits only when DirectoryName is null.
					// For example, DirectoryId 7 gives "7", which is then passed through
					// LocalizeDirectoryName.
					return GetDescription(action as DeleteDocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Name, LocalizeDirectoryName(json?.DirectoryName ?? json?.DirectoryId.ToString(CultureInfo.InvariantCulture), culture)));
				case UserActionType.ConfirmShareByLink:
				case UserActionType.ResendConfirmShareByLinkCode:
				case UserActionType.ConfirmShareToEmail:
				case UserActionType.ConfirmShareOpenUid:
				case UserActionType.ClearDocumentShare:
					return GetDescription(action as EntityShareUserActionJson, type, culture, (json, template) =>
					{
						// The user names come first, and the role names are appended after them.
						// Missing lists become empty lists, so the join never sees null.
						var users = json?.Users?.Select(x => x.Name).ToList() ?? new List<string>();
						var currentAccess = json?.Roles ?? new List<UserActionEntity>();
						users.AddRange(currentAccess.Select(x => x.Name));
						// Placeholder {0} gets the joined entity names and {1} gets the users and
						// roles joined by a comma with no space. For example, Users [A] and Roles
						// [B] give "A,B".
						var result = string.Format(CultureInfo.InvariantCulture, template, JoinEntityNames(json?.Entities, type, culture), string.Join(",", users));
						// The access level is read from NewValues under the DocumentAccess key.
						var oldAccess = json?.NewValues?.FirstOrDefault(x => x.Key == UserActionJsonValueKeys.DocumentAccess);
						// The suffix is added only when that entry exists and its first value is
						// non-null. The localized access name is appended after a space in
						// parentheses, outside the template.
						if (oldAccess?.Value?.FirstOrDefault() != null)
						{
							result += $" ({GetAccessLocalized(oldAccess.Value.Value.First(), culture)})";
						}

						return result;
					});
				case UserActionType.ShareByLinkAddedTempPassword:
				case UserActionType.ShareOpenUidAddedTempPassword:
					// Same user, role and access assembly as the share-confirmation cases, applied
					// to the temporary-password share types.
					return GetDescription(action as EntityShareUserActionJson, type, culture, (json, template) =>
					{
						var users = json?.Users?.Select(x => x.Name).ToList() ?? new List<string>();
						var currentAccess = json?.Roles ?? new List<UserActionEntity>();
						users.AddRange(currentAccess.Select(x => x.Name));
						var result = string.Format(CultureInfo.InvariantCulture, template, JoinEntityNames(json?.Entities, type, culture), string.Join(",", users));
						var oldAccess = json?.NewValues?.FirstOrDefault(x => x.Key == UserActionJsonValueKeys.DocumentAccess);
						if (oldAccess?.Value?.FirstOrDefault() != null)
						{
							result += $" ({GetAccessLocalized(oldAccess.Value.Value.First(), culture)})";
						}

						return result;
					});
				case UserActionType.ClearDocumentInformationLinks:
					// ParentName is replaced by an empty string before localization, so
					// LocalizeDirectoryName always gets a non-null parent here. The directory
					// itself prefers Directory.Name over the payload's own Name.
					return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Directory?.Name ?? json?.Name, culture), LocalizeDirectoryName(json?.ParentName ?? string.Empty, culture)));
				case UserActionType.RestoreDirectoryPermissionsToParent:
				case UserActionType.StrictIsolationDocumentChanged:
					return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Directory?.Name ?? json?.Name, culture)));
				case UserActionType.ExportPermissionsToExcel:
					// Placeholder {1} is filled from NewName, also localized as a directory name.
					return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Directory?.Name ?? json?.Name, culture), LocalizeDirectoryName(json?.NewName, culture)));
				case UserActionType.DocumentLinkCommentChanged:
					// A missing Name becomes an empty string, and NewName fills {1}.
					return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Name ?? string.Empty, json?.NewName));
				case UserActionType.DocumentLinkDeletedByLifetime:
				case UserActionType.FrogetDocumentLinkDeletedByLifetime:
					// The deleted link is described by the name inside the event details, or an
					// empty string when any step of that chain is null.
					return GetDescription(action as DeleteEventActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Event?.Details?.Name ?? string.Empty));
				case UserActionType.MoveDocumentToSameDirectory:
					// A move within the same directory reports both the old and new directory
					// names after the document name.
					return GetDescription(action as MoveDocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.OriginDocumentName, LocalizeDirectoryName(json?.OldDirectory?.Name, culture), LocalizeDirectoryName(json?.NewDirectory?.Name, culture)));
				case UserActionType.MoveDocumentToOtherDirectory:
					// A move to another directory reports only the destination directory.
					return GetDescription(action as MoveDocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.OriginDocumentName, LocalizeDirectoryName(json?.NewDirectory?.Name, culture)));
				case UserActionType.CreateDirectory:
					// Three localized directory names fill the template: the new directory, its
					// parent, and ToDirectoryName.
					return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Name, culture), LocalizeDirectoryName(json?.ParentName, culture), LocalizeDirectoryName(json?.ToDirectoryName, culture)));
				case UserActionType.RestoreDirectory:
					return GetDescription(action as RestoreDirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Directory?.Name, culture), LocalizeDirectoryName(json?.ToDirectory?.Name, culture)));
				case UserActionType.DeleteDirectory:
					return GetDescription(action as DeleteDocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json.Name));
				case UserActionType.DeletePermanentlyDirectory:
					return GetDescription(action as DeleteDocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json.Name));
				case UserActionType.DeleteUser:
					return GetDescription(action as DeleteUserUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.FromUser.Name));
				case UserActionType.MergeUser:
					// Merge descriptions name the source user in {0} and the target user in {1}.
					return GetDescription(action as DeleteUserUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name, json?.ToUser?.Name));
				case UserActionType.BlockAccount:
				case UserActionType.UnblockAccount:
				case UserActionType.ExpireAccount:
					// Block, unblock and expire share one formatter. NewValue goes in {1} after
					// the user name.
					return GetDescription(action as BlockUserUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name, json?.NewValue));
				case UserActionType.MergeUserProfileFEA:
					return GetDescription(action as BlockUserUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name, json?.ToUser?.Name));
				case UserActionType.RefProfileEmailColumnRemoved:
					return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Name, culture), LocalizeDirectoryName(json?.ParentName, culture)));
				case UserActionType.CheckInFileVersion:
					// A check-in passes Name, NewName and the localized destination directory, in
					// that order.
					return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Name, json?.NewName, LocalizeDirectoryName(json?.ToDirectoryName, culture)));
				case UserActionType.StorageTaskCreateDirectory:
					return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Name, culture), LocalizeDirectoryName(json?.ToDirectoryName, culture)));
				case UserActionType.StorageTaskDirectoryRestoredFromArchive:
					// For a directory restore, the archive name comes first, then the directory
					// and its destination.
					return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.ArchiveName, LocalizeDirectoryName(json?.Name, culture), LocalizeDirectoryName(json?.ToDirectoryName, culture)));
				case UserActionType.StorageTaskCreateDocument:
					return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, LocalizeDirectoryName(json?.ToDirectoryName, culture)));
				case UserActionType.DocumentRestoredFromArchive:
					// The document counterpart also lists the archive first, then the document
					// name and its destination.
					return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.ArchiveName, json?.Document?.Name, LocalizeDirectoryName(json?.ToDirectoryName, culture)));
				case UserActionType.StorageTaskDirectoryRestoredFromLocalArchive:
					return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.ArchiveName));
				case UserActionType.StorageTaskCreateDocumentFromLocalArchive:
					return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, LocalizeDirectoryName(json?.Name, culture), json?.ArchiveName));
				case UserActionType.PerformerOnBehalf:
					// Actor and target are each rendered by GetAuditUserName from a name, login
					// and user id, so the description can be built even when only some of these
					// are set.
					return GetDescription(action as ImpersonationUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template,
						GetAuditUserName(json?.ActorName, json?.ActorLogin, json?.ActorUserId),
						GetAuditUserName(json?.TargetName, json?.TargetLogin, json?.TargetUserId)));
				case UserActionType.SetAnnotationRead:
				case UserActionType.RefreshSystemPermissions:
				case UserActionType.DocumentOscCreated:
				case UserActionType.DocumentOscContentChanged:
				case UserActionType.DocumentOscLinkCreated:
				case UserActionType.DocumentOscLinkRemoved:
				case UserActionType.ModuleServerBaseSettingModifyValue:
				case UserActionType.ModuleServerBaseSettingSetDefaultValue:
				case UserActionType.ModuleServerBaseSettingModifyAccess:
				case UserActionType.ModuleServerBaseSettingModifyCustomCode:
				case UserActionType.ModuleServerBaseSettingValidationError:
				case UserActionType.StorageTaskSentToUpdateDocumentFromArchive:
				case UserActionType.StorageTaskSentToUpdateDirectoryFromArchive:
				case UserActionType.RefProfileEmailColumnModified:
				case UserActionType.RefProfileEmailColumnCreated:
				case UserActionType.RefProfileEmailColumnValueCreated:
				case UserActionType.RefProfileEmailColumnValueModified:
				case UserActionType.MarkTagnameUserAction:
					// These types have fixed texts, so the uncast action is passed and the
					// template is returned as is.
					return GetDescription(action, type, culture, (json, template) => template);
				case UserActionType.MPDownloadFileBlocked:
					{
						// The policy list is built once, outside the formatter. Each violation
						// becomes "Name (Id): Reason", and the entries are joined by ", ". For
						// example, two violations give "P1 (3): r1, P2 (5): r2". When the payload
						// is of another class or PolicyViolations is null, the list is an empty
						// string.
						var policies = string.Join(
							", ",
							action as FileUploadBlockedUserActionJson is { PolicyViolations: not null } uploadBlocked
								? uploadBlocked.PolicyViolations.Select(
									x => $"{x.PolicyName} ({x.PolicyId}): {x.Reason}")
								: Enumerable.Empty<string>());
						// An empty or null path shows as "/" and a missing MIME type as "—". The
						// blocking reason is localized by GetFileUploadBlockedReason, and the
						// prebuilt policy list fills the sixth placeholder.
						return GetDescription(action as FileUploadBlockedUserActionJson, type, culture, (json, template) => string.Format(
							CultureInfo.InvariantCulture,
							template,
							json?.FileName,
							string.IsNullOrEmpty(json?.Path) ? "/" : json.Path,
							json?.Extension,
							string.IsNullOrEmpty(json?.DetectedMimeType) ? "—" : json.DetectedMimeType,
							GetFileUploadBlockedReason(json?.Reason, culture),
							policies));
					}
				case UserActionType.ImportUsers:
					// CreatedCount is formatted with InvariantCulture, so the count carries no
					// culture-specific digit grouping.
					return GetDescription(action as ImportUsersUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.CreatedCount));
				case UserActionType.EventCreated:
					return GetDescription(action as AddEventUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Event?.Name));
				case UserActionType.DirectoryOpenUidCreatedConfirmationCode:
					return GetDescription(action as DirectoryOpenUidUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Request.Current.Name));
				case UserActionType.ProjectFlexibleTableLinkCreated:
				case UserActionType.ProjectFlexibleTableLinkModified:
				case UserActionType.ProjectFlexibleTableLinkDeleted:
					// Link changes are identified by the project id and table id, not by names.
					return GetDescription(action as ProjectFlexibleTableLinkUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Link?.ProjectId, json?.Link?.TableId));
				case UserActionType.AdminCategoryCreated:
				case UserActionType.AdminCategoryModified:
				case UserActionType.AdminCategoryDeleted:
					return GetDescription(action as AdministrativeCategoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.Category.Name));
				case UserActionType.FileTypeGroupCreated:
				case UserActionType.FileTypeGroupModified:
				case UserActionType.FileTypeGroupDeleted:
					// File-type group changes are described by the PolicyName carried in the
					// prohibiting-policy payload.
					return GetDescription(action as ProhibitingPolicyUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.PolicyName));
				case UserActionType.AssignDocumentAdminCategory:
				case UserActionType.AssignDirectoryAdminCategory:
					// Both document and directory category assignments show only the category
					// name.
					return GetDescription(action as AssignCategoryUserActionJson, type, culture, (json, template) => string.Format(CultureInfo.InvariantCulture, template, json?.CategoryName));
			}

			// Any type not handled above gets an empty string rather than null.
			return string.Empty;
		}
	}
}
