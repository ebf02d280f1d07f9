/*
 * Turns stored user-action records into two output shapes: view items that carry linked titles,
 * and export items that carry an object id and a page URL. Both public methods branch on the
 * runtime type of each record's JsonDataModel with a type-pattern switch, and the first matching
 * case wins. Every URL is built by UserActionsHelper from the shared _messageSettingsService. Each
 * record is mapped on its own, so no state passes from one record to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Bsa.Msa.RabbitMq.Publisher;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Notifications;
using Storage.Server.Services.Notifications;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using EventKeys = Storage.Server.Dal.UserActions.Entities.EventKeys;
using UserActionKeyValue = Storage.Server.Services.UserActions.Entities.UserActionKeyValue;
using UserActionJsonValueKeys = Storage.Server.Services.UserActions.Entities.UserActionJsonValueKeys;
using System.Text.Json;

namespace Storage.Server.Services.Impl.UserActions;

/// <summary>
///     Сервис выполнения действий пользователей
/// </summary>
public sealed partial class UserActionService : IUserActionService, IDisposable
{
    /// <summary>
    /// Builds one UserActionViewItem per input item and keeps the input order. Task.WhenAll returns
    /// its results in the order of the tasks it was given. The lambda contains no await, so each
    /// task has already finished when it is created.
    /// </summary>
    public async Task<UserActionViewItem[]> GetItemForUserActions(IEnumerable<UserActionItem> items,
        CancellationToken cancellationToken = default)
    {
        return
            (await Task.WhenAll(items.Select(async item =>
            {
                // The event name and date are copied for every item, whatever its payload type.
                // When no case matches, these and the user-name fields are all the view gets.
                var view = new UserActionViewItem
                {
                    EventName = item.EventName,
                    ActionDate = item.ActionDate
                };

                // FillFromUserNames runs for every item before the switch, so user fields are set
                // even when no title is added.
                FillFromUserNames(item, view);

                // The property pattern matches only a UserActionJsonBase with a non-null Culture.
                // Any other model, or a null Culture, gives null. The culture is passed only to
                // the AddToTitles calls for directories.
                var culture = item.Data.JsonDataModel is UserActionJsonBase { Culture: { } c }
                    ? c
                    : null;

                // A type pattern never matches null, so json is always set inside a case, and a
                // null model falls through with no titles. Cases for a type with a when guard must
                // stay before the unguarded case for the same type, or the guarded ones would
                // never be reached.
                switch (item.Data.JsonDataModel)
                {
                    // Each user-to-user action adds two profile titles, first the source user and
                    // then the target user.
                    case DeleteUserUserActionJson json:
                        AddToTitles(json?.FromUser?.Name, UserActionsHelper.GetProfileUrl(_messageSettingsService, json?.FromUser?.Id),
                            view, EntityTypes.DomainUser);

                        AddToTitles(json?.ToUser?.Name, UserActionsHelper.GetProfileUrl(_messageSettingsService, json?.ToUser?.Id),
                            view, EntityTypes.DomainUser);
                        break;

                    case BlockUserUserActionJson json:
                        AddToTitles(json?.FromUser?.Name,
                            UserActionsHelper.GetProfileUrl(_messageSettingsService, json?.FromUser?.Id), view, EntityTypes.DomainUser);

                        AddToTitles(json?.ToUser?.Name,
                            UserActionsHelper.GetProfileUrl(_messageSettingsService, json?.ToUser?.Id), view, EntityTypes.DomainUser);
                        break;

                    case MigrateUserDataUserActionJson json:
                        AddToTitles(json?.FromUser?.Name, UserActionsHelper.GetProfileUrl(_messageSettingsService, json?.FromUser?.Id),
                            view, EntityTypes.DomainUser);

                        AddToTitles(json?.ToUser?.Name, UserActionsHelper.GetProfileUrl(_messageSettingsService, json?.ToUser?.Id),
                            view, EntityTypes.DomainUser);
                        break;

                    // The event URL is built from both the event id and its start date.
                    case AddEventUserActionJson json:
                        AddToTitles(json.Event.Name, UserActionsHelper.GetEventUrl(_messageSettingsService,
                                json?.Event?.Id, json?.Event?.StartDate), view,
                            EntityTypes.Event);
                        break;

                    // The title comes from the request's current directory, but the folder URL
                    // uses the link's EntityId.
                    case DirectoryOpenUidUserActionJson json:
                        AddToTitles(json?.Request.Current.Name,
                            UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.Link.EntityId),
                            view, EntityTypes.Directory, culture);
                        break;

                    // No project name is used here, so the title is the project id written with
                    // the invariant culture. For example, project 42 gives the title "42".
                    case ProjectFlexibleTableLinkUserActionJson json:
                        AddToTitles(json?.Link?.ProjectId.ToString(CultureInfo.InvariantCulture), UserActionsHelper.GetProjectUrl(
                            _messageSettingsService, json?.Link?.ProjectId), view, EntityTypes.Project);
                        break;

                    // A moved document gives up to three titles: the original name with the
                    // original id, the new name with NewDocumentId, and the target folder.
                    case MoveDocumentUserActionJson json:
                        AddToTitles(json?.Document?.Name, UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Document?.Id),
                            view, EntityTypes.Document);

                        AddToTitles(json?.NewName, UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.NewDocumentId),
                            view, EntityTypes.Document);

                        // The target folder title is added only when ToDirectoryId has a value,
                        // whatever ToDirectoryName holds.
                        if (json?.ToDirectoryId != null)
                        {
                            AddToTitles(json?.ToDirectoryName, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.ToDirectoryId),
                                view, EntityTypes.Directory, culture);
                        }
                        break;

                    // The directory title comes first, then the destination folder title.
                    case MoveDirectoryUserActionJson json:
                        AddToTitles(json?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.DirectoryId),
                            view, EntityTypes.Directory, culture);

                        AddToTitles(json?.ToDirectoryName, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.ToDirectoryId), view, EntityTypes.Directory, culture);
                        break;

                    // This guarded case handles a deletion that produced an archive. It adds the
                    // directory, then the archive as a document, then the target folder if one is
                    // named.
                    case DeleteDirectoryUserActionJson json when !string.IsNullOrWhiteSpace(json.ArchiveName):
                        AddToTitles(json?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.DirectoryId),
                            view, EntityTypes.Directory, culture);

                        AddToTitles(json?.ArchiveName, UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.ArchiveId),
                            view, EntityTypes.Document);

                        if (!string.IsNullOrWhiteSpace(json?.ToDirectoryName))
                        {
                            AddToTitles(json?.ToDirectoryName, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.ToDirectoryId),
                                view, EntityTypes.Directory, culture);
                        }

                        break;

                    // Handles a directory deletion with no archive name. A nested Directory's name
                    // and id take priority over the flat Name and DirectoryId fields.
                    case DeleteDirectoryUserActionJson json:
                        AddToTitles(json?.Directory?.Name ?? json?.Name,
                            UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.Directory?.Id ?? json.DirectoryId), view, EntityTypes.Directory, culture);

                        // The parent folder title is added only when ParentName is not blank.
                        if (!string.IsNullOrWhiteSpace(json?.ParentName))
                        {
                            AddToTitles(json?.ParentName, UserActionsHelper.GetFolderUrl(
                                _messageSettingsService, json.ParentId),
                                view, EntityTypes.Directory, culture);
                        }

                        // When a new name is present, it gets its own title pointing at the same
                        // directory id as the first title.
                        if (!string.IsNullOrWhiteSpace(json?.NewName))
                        {
                            AddToTitles(json?.NewName,
                                UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.Directory?.Id ?? json.DirectoryId), view, EntityTypes.Directory, culture);
                        }

                        break;

                    // Adds two titles, the directory itself and then its parent, with no
                    // blank-name checks.
                    case DirectoryUserActionJson json:
                        AddToTitles(json?.Name, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.DirectoryId),
                            view, EntityTypes.Directory, culture);

                        AddToTitles(json?.ParentName, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.ParentId),
                            view, EntityTypes.Directory, culture);
                        break;

                    // Reached whenever NewName is not blank, so a renamed document gets a single
                    // title. That title is NewName linked to the document id, and none of the
                    // cases below is tried.
                    case DocumentUserActionJson json when !string.IsNullOrWhiteSpace(json.NewName):
                        if (!string.IsNullOrWhiteSpace(json?.NewName))
                        {
                            AddToTitles(json?.NewName, UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Document.Id),
                                view, EntityTypes.Directory, culture);
                        }

                        break;

                    // Reached only when NewName is blank and either an archive or a target folder
                    // is named. The document title is added first, then each named extra.
                    case DocumentUserActionJson json when !string.IsNullOrWhiteSpace(json.ArchiveName) ||
                                                          !string.IsNullOrWhiteSpace(json.ToDirectoryName):
                        AddToTitles(json?.Document?.Name,
                            UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Document?.Id),
                            view, EntityTypes.Directory, culture);

                        // The archive title links through ArchiveId, not the original document id.
                        if (!string.IsNullOrWhiteSpace(json?.ArchiveName))
                        {
                            AddToTitles(json?.ArchiveName, UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.ArchiveId),
                                view, EntityTypes.Document);
                        }

                        if (!string.IsNullOrWhiteSpace(json?.ToDirectoryName))
                        {
                            AddToTitles(json?.ToDirectoryName, UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.ToDirectoryId),
                                view, EntityTypes.Directory, culture);
                        }

                        break;

                    // Fallback for a document action with none of the extra names: a single title
                    // for the document.
                    case DocumentUserActionJson json:
                        AddToTitles(json?.Document?.Name,
                            UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Document?.Id),
                            view,
                            EntityTypes.Document);
                        break;
                }

                return view;
            }))).ToArray();
    }

    /// <summary>
    /// Builds one export item per dictionary value. The IndexUserActionItem keys are ignored, and
    /// the output order follows the dictionary's enumeration order. Here too the lambda has no
    /// await, and Task.WhenAll keeps the order in which it received the tasks.
    /// </summary>
    public async Task<UserActionExportItem[]> GetItemForClientUserActions(IDictionary<IndexUserActionItem, UserActionData> items)
    {
        return
            (await Task.WhenAll(items.Select(pair => pair.Value).Select(async data =>
            {
                // The stored event name is mapped to the audit event name before any
                // payload-specific fields are set.
                var item = new UserActionExportItem
                {
                    EventName = ConvertersHelper.ConvertFromStorageEventNameToAuditEventName(data.Name),
                };

                // User-name fields are filled for every record. When no case matches, the item
                // keeps those and EventName, and ObjectId and Page stay unset.
                FillFromUserNameForExportUserAction(data, item);

                // Each case sets ObjectId, and usually Page, from the entity the action touched.
                // Ids are formatted with the invariant culture, so no locale separators appear.
                // The ?? string.Empty fallbacks turn a missing nested entity into an empty
                // ObjectId.
                switch (data.JsonDataModel)
                {
                    case AddDocumentUserActionJson json:
                        item.ObjectId = json?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Id);
                        break;

                    case ImpersonationUserActionJson json:
                        item.ObjectId = json?.TargetUserId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        // A null json yields an empty Page. Otherwise the page is the target
                        // user's profile.
                        item.Page = json == null ? string.Empty : UserActionsHelper.GetProfileUrl(_messageSettingsService, json.TargetUserId);
                        break;
                    case DeleteDocumentUserActionJson json:
                        item.ObjectId = json?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Id);
                        break;
                    case DeleteDirectoryUserActionJson json:
                        // The nested Directory id is tried first and DirectoryId second, the same
                        // priority used for titles in GetItemForUserActions.
                        item.ObjectId = json?.Directory?.Id.ToString(CultureInfo.InvariantCulture) ??
                                        json?.DirectoryId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.Directory?.Id ?? json?.DirectoryId);
                        break;
                    case AddDocumentFavoriteUserActionJson json:
                        item.ObjectId = json?.Entity?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Entity?.Id);
                        break;
                    case AddDeleteFavoriteUserActionJson json:
                        item.ObjectId = json?.Entity?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        // Removing a favorite points to the contacts page taken from settings, or
                        // to an empty string when that setting is null, rather than to the entity
                        // itself.
                        item.Page = _messageSettingsService.GetByKey(MessageKeys.ContactsUrl) ?? "";
                        break;
                    case DownloadDocumentUserActionJson json:
                        // This case has no empty-string fallback, so ObjectId stays null when
                        // Document is null.
                        item.ObjectId = json?.Document?.Id.ToString(CultureInfo.InvariantCulture);
                        item.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Document?.Id);
                        break;
                    case UploadDocumentUserActionJson json:
                        item.ObjectId = json?.Document?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Document?.Id);
                        break;
                    // Both link-based cases build Page from the link rather than from the document
                    // id. ObjectId still holds the document id.
                    case DownloadDocumentByLinkUserActionJson json:
                        item.ObjectId = json?.Document?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetLinkUrl(_messageSettingsService, json?.Link);
                        break;
                    case DocumentOpenUserActionJson json:
                        item.ObjectId = json?.Document?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetLinkUrl(_messageSettingsService, json?.Link);
                        break;
                    case DocumentEditUserActionJson json:
                        item.ObjectId = json?.DocumentId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.DocumentId);
                        break;
                    case GetDocumentsUserActionJson json:
                        item.ObjectId = json?.Directory?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.Directory?.Id);
                        break;
                    case RestoreDirectoryUserActionJson json:
                        item.ObjectId = json?.Directory?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.Directory?.Id);
                        break;
                    case MoveDocumentUserActionJson json:
                        item.ObjectId = json?.Document?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Document?.Id);
                        break;
                    // For user deletion and blocking, ObjectId and Page both come from FromUser,
                    // not ToUser.
                    case DeleteUserUserActionJson json:
                        item.ObjectId = json?.FromUser?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.FromUser?.Id);
                        break;
                    case BlockUserUserActionJson json:
                        item.ObjectId = json?.FromUser?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.FromUser?.Id);
                        break;

                    case AddEventUserActionJson json:
                        item.ObjectId = json?.Event?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetEventUrl(_messageSettingsService, json?.Event?.Id, json?.Event?.StartDate);
                        break;

                    // As in the view mapping, ObjectId comes from the request's current directory
                    // while Page comes from the link's EntityId.
                    case DirectoryOpenUidUserActionJson json:
                        item.ObjectId = json?.Request.Current.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.Link.EntityId);
                        break;

                    // The specific directory and document cases above must stay before these
                    // broader cases. A later, broader case placed first would take their records.
                    case DirectoryUserActionJson json:
                        item.ObjectId = json?.DirectoryId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetFolderUrl(_messageSettingsService, json?.DirectoryId);
                        break;
                    case DocumentUserActionJson json:
                        item.ObjectId = json?.Document?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Document?.Id);
                        break;

                    // This is the only case that sets EntityType, and it applies to any other
                    // payload that carries a CustomerId. The inner null check always passes here
                    // because the guard already required CustomerId.
                    case UserActionJsonBase json when json.CustomerId != null:
                        item.EntityType = EntityTypes.Customer;
                        item.ObjectId = json?.CustomerId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
                        item.Page = json?.CustomerId != null
                            ? UserActionsHelper.GetFolderUrl(_messageSettingsService, (long) json.CustomerId)
                            : string.Empty;

                        // The scalar old and new values are copied first. A non-empty collection
                        // in the next steps replaces them.
                        item.OldValue = json?.OldValue;
                        item.NewValue = json?.NewValue;

                        // The collection form overrides the scalar value only when FastAny is
                        // true. Each key becomes key=values, with the values joined by spaces and
                        // the pairs joined by commas. For example, Name with values A and B plus
                        // Code with value 1 gives "Name=A B,Code=1".
                        if (json != null && json.OldValues.FastAny())
                        {
                            item.OldValue = string.Join(",",
                                json.OldValues.Select(y => $"{y.Key}={string.Join(" ", y.Value)}"));
                        }
                        if (json != null && json.NewValues.FastAny())
                        {
                            item.NewValue = string.Join(",",
                                json.NewValues.Select(y => $"{y.Key}={string.Join(" ", y.Value)}"));
                        }

                        break;

                    // Last fallback for any base payload without a CustomerId: the record's own
                    // UserId becomes the object, and the page is that user's profile.
                    case UserActionJsonBase json:
                        item.ObjectId = data.UserId.ToString(CultureInfo.InvariantCulture);
                        item.Page = UserActionsHelper.GetProfileUrl(_messageSettingsService, data.UserId);
                        break;
                }

                // Each export item is returned as filled, and Task.WhenAll collects them into an
                // array in input order.
                return item;
            }))).ToArray();
    }
}
