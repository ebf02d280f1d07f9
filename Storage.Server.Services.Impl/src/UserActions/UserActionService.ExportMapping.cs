/*
 * Turns stored user-action records into flat rows for export and fills view items for on-screen
 * lists. MapExport first copies the record's plain fields. It then picks a JSON payload type from
 * the action type and hands off to the export GetView overload. Both GetView overloads parse the
 * record's JSON with TryParseJson, build a localized description and copy IP and old/new values.
 * Each then runs a per-type fill callback. The ApplyMonitoringMarks overloads run afterwards over
 * already built lists, matching marks to rows by position in the action list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using FileStorage.Core.Encodings;
using Newtonsoft.Json;
using Storage.Server.Contracts;
using Storage.Server.Dal;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using UAParser;

namespace Storage.Server.Services.Impl.UserActions
{
    public sealed partial class UserActionService : IUserActionService, IDisposable
    {
        /// <summary>
        /// Builds one export row. Fields that need no JSON are copied up front, so an action type
        /// outside the switch still gets a row with these values. The switch only decides which
        /// payload class the record's JSON is deserialized into.
        /// </summary>
        private UserActionExportItem MapExport(UserActionData data, string culture)
        {
            // Product comes from the service's _product field, not from the record, so every row
            // built by this instance carries the same product value.
            var view = new UserActionExportItem
            {
                Date = data.Date,
                Description = data.Description,
                User = data.Name,
                ActionType = data.Type,
                EntityType = data.EntityType,
                Product = _product,
                TypeCode = data.TypeCode,
                TypeName = data.TypeName,
                System = data.System,
                Id = data.Id
            };

            // Several action types share one payload class. Most fill callbacks are empty, so for
            // those cases the only effect of the case is the deserialization type passed to
            // GetView.
            switch (data.Type)
            {
                case UserActionType.AddDocument:
                case UserActionType.AddDocumentFromPortal:
                {
                    // With an empty callback, GetView still sets user agent details, IP, email,
                    // login, description, entity type, old/new values and module.
                    GetView<AddDocumentUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.DeleteDocumentVersion:
                case UserActionType.DeleteDocumentVersionQualified:
                {
                    GetView<UserActionJsonBase>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.UnlockDocumentVersion:
                {
                    GetView<ImpersonationUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.AddToIcsQueue:
                {
                    GetView<UserActionJsonBase>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.FileUploadBlocked:
                {
                    GetView<FileUploadBlockedUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.ImportUsers:
                {
                    GetView<ImportUsersUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.DeleteDocument:
                case UserActionType.DeleteDocumentToTrash:
                case UserActionType.EraseDocument:
                case UserActionType.EraseDocumentVersion:
                {
                    GetView<DeleteDocumentUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.RestoreDocument:
                case UserActionType.AddDirectory:
                case UserActionType.RestoreFolder:
                case UserActionType.EditDirectory:
                {
                    GetView<DirectoryUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.EditDocument:
                {
                    GetView<DocumentUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.AddToFavorite:
                case UserActionType.DeleteFromFavorite:
                {
                    GetView<DeleteCalendarUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.Subscribe:
                {
                    GetView<AddDeleteFavoriteUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.AddSubscribeSearch:
                case UserActionType.DeleteSubscribeSearch:
                case UserActionType.ExecuteSubscribeSearch:
                {
                    GetView<AddDeleteFavoriteUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.AddLink:
                case UserActionType.TransferLink:
                case UserActionType.DeleteLink:
                    {
                        GetView<AddLinkUserActionJson>(data, view, (json, item) => { }, culture);
                        break;
                    }
                case UserActionType.DownloadDocumentVersion:
                {
                    GetView<DownloadDocumentUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.UploadDocument:
                {
                    GetView<UploadDocumentUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.DownloadDocumentByLink:
                {
                    GetView<DownloadDocumentByLinkUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.OpenDocumentFile:
                case UserActionType.OpenDocumentVersion:
                {
                    GetView<DocumentOpenUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.EditDocumentStart:
                {
                    GetView<DocumentEditUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.CollaborationStarted:
                {
                    GetView<DocumentCollaborationUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.AddDirectoryGroup:
                case UserActionType.EditDirectoryGroup:
                case UserActionType.AddDocumentLinkGroup:
                case UserActionType.AddDocumentGroup:
                case UserActionType.EditDocumentGroup:
                    {
                        GetView<EntityShareUserActionJson>(data, view, (json, item) => { }, culture);
                        break;
                    }
                case UserActionType.DeleteDirectoryGroup:
                case UserActionType.DeleteDocumentGroup:
                    {
                        GetView<EntityShareUserActionJson>(data, view, (json, item) => { }, culture);
                        break;
                    }
                case UserActionType.DeleteEvent:
                case UserActionType.DeleteOutlookEvent:
                {
                    GetView<DeleteEventActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.GetDocuments:
                {
                    GetView<GetDocumentsUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.ReturnDirectory:
                {
                    GetView<RestoreDirectoryUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.DocumentMoving:
                case UserActionType.DirectoryMoving:
                {
                    GetView<MoveDocumentUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.AddUser:
                case UserActionType.EditUser:
                {
                    GetView<DeleteUserUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.BloggingUser:
                case UserActionType.UnlockUser:
                case UserActionType.LoginOfTemporatilyBlockedUser:
                case UserActionType.PermanentlyBlockedUser:
                {
                    GetView<BlockUserUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.SuccessUserLogin:
                case UserActionType.FailUserLogin:
                case UserActionType.SuccessUserResetPasswordrequest:
                case UserActionType.FailUserResetPasswordRequest:
                case UserActionType.UserSessionFinished:
                case UserActionType.RestApiAccessDenied:
                {
                    GetView<UserActionJsonBase>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.DeleteFolder:
                case UserActionType.DeleteFolderToTrash:
                case UserActionType.EraseFolder:
                case UserActionType.DeleteToTrashStart:
                case UserActionType.EraseStart:
                {
                    GetView<DirectoryUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.WriteError:
                case UserActionType.WriteErrorEvenIfNoLogging:
                case UserActionType.FileNotFoundError:
                case UserActionType.DatabaseError:
                case UserActionType.FolderNotFoundError:
                {
                    GetView<DocumentUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.AddEvent:
                {
                    GetView<AddEventUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.DirectoryOpenUid:
                {
                    GetView<DirectoryOpenUidUserActionJson>(data, view, (json, item) => { }, culture);
                    break;
                }
                case UserActionType.AddFlexibleTableLinkToProject:
                case UserActionType.OpenFlexibleTableLinkInProject:
                case UserActionType.DownloadFlexibleTableLinkFromProject:
                    {
                        GetView<ProjectFlexibleTableLinkUserActionJson>(data, view, (json, item) => { }, culture);
                        break;
                    }
                case UserActionType.AddAdministrativeCategory:
                case UserActionType.EditAdministrativeCategory:
                case UserActionType.DeleteAdministrativeCategory:
                {
                    GetView<AdministrativeCategoryUserActionJson>(data, view, (json, item) => {
                        // ObjectId is written with the invariant culture, so the exported number
                        // does not depend on the server's current culture.
                        item.ObjectId = json.Category.Id.ToString(CultureInfo.InvariantCulture);
                    }, culture);
                    break;
                }
                case UserActionType.AccessPolicyAdded:
                case UserActionType.AccessPolicyChanged:
                case UserActionType.AccessPolicyDeleted:
                {
                    GetView<ProhibitingPolicyUserActionJson>(data, view, (json, item) => {
                        // As with categories, the policy id is formatted with the invariant
                        // culture to keep export text stable across server locales.
                        item.ObjectId = json.PolicyId.ToString(CultureInfo.InvariantCulture);
                    }, culture);
                    break;
                }
                case UserActionType.AssignCategory:
                case UserActionType.RevokeCategory:
                {
                    // The callback body is empty, so these two types get only the common fields
                    // that GetView sets.
                    GetView<AssignCategoryUserActionJson>(data, view, (json, item) => {

                    }, culture);
                    break;
                }
                // Unmatched types skip GetView entirely, so IP, email, login, OS, browser, module
                // and old/new values stay unset on the returned row.
                default:
                {
                    return view;
                }
            }
            return view;
        }

        /// <summary>
        /// Fills a view item from the record's JSON parsed as T. It returns the same instance it
        /// was given. Unlike the export overload, it also rebuilds the Titles list and the keyed
        /// old/new value dictionaries.
        /// </summary>
        private UserActionViewItem GetView<T>(UserActionData action, UserActionViewItem view, Action<T, UserActionViewItem> fill, string culture) where T : Storage.Server.Services.UserActions.Entities.UserActionJsonBase
        {
            // The success flag is ignored. json is null when the JSON text is empty or
            // deserializes to null, and every later access is null-conditional for that reason.
            TryParseJson<T>(action.Json, out var json);

            view.Ip = json?.Context?.Ip;
            view.Titles = new List<UserActionTitles>();

            // The description is produced from the parsed payload and the action type, then run
            // through LocalizeLegacyFolderTerms for the same culture.
            var localizedDescription = LocalizeLegacyFolderTerms(GetUserActionDesc(json, action.Type, culture), culture);
            // For Report actions the stored description wins and the generated text is only a
            // fallback. For every other type the generated text wins and the stored description is
            // the fallback when it is blank.
            view.Description = action.Type == UserActionType.Report
                ? (string.IsNullOrWhiteSpace(action.Description) ? localizedDescription : action.Description)
                : (string.IsNullOrWhiteSpace(localizedDescription) ? action.Description : localizedDescription);
            view.OldValue = json?.OldValue;
            view.NewValue = json?.NewValue;
            // Both dictionaries start empty, so the filtered branch below can only add keys. In
            // the else branch they are replaced, possibly with null.
            view.OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>();
            view.NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>();

            // Filtering happens only when the payload has both maps. Keys present only in
            // OldValues are dropped, and keys only in NewValues are never visited.
            if (json?.OldValues != null && json?.NewValues != null)
            {
                foreach (var old in json.OldValues)
                {
                    if (json.NewValues.TryGetValue(old.Key, out var newValue))
                    {
                        // Join pairs equal strings from the two lists, so Any() is true when they
                        // share at least one value. For example, old [a, b] against new [b, c]
                        // shares b and the key is skipped, while old [a] against new [c] shares
                        // nothing and both sides are kept.
                        if (!old.Value.Join(newValue, x => x, y => y, (s, s1) => s).Any())
                        {
                            view.OldValues.Add(old.Key, old.Value);
                            view.NewValues.Add(old.Key, newValue);
                        }
                    }
                }
            }
            else
            {
                // When either map is missing, both maps are taken as they are. This can leave one
                // or both properties null, including when json itself is null.
                view.NewValues = json?.NewValues;
                view.OldValues = json?.OldValues;
            }

            // The callback runs even when json is null. Any callback passed here must tolerate a
            // null first argument.
            fill(json, view);
            return view;
        }

        /// <summary>
        /// Export counterpart of GetView. It adds OS and browser from the user agent, plus email,
        /// login, entity type and module. It does not build title or keyed value collections.
        /// </summary>
        private UserActionExportItem GetView<T>(UserActionData action, UserActionExportItem view, Action<T, UserActionExportItem> fill, string culture) where T : Storage.Server.Services.UserActions.Entities.UserActionJsonBase
        {
            TryParseJson<T>(action.Json, out var json);
            // The user agent is only parsed when present. Otherwise Os and Browser keep whatever
            // value they had, which is unset for rows made by MapExport.
            if (!string.IsNullOrEmpty(json?.Context?.UserAgent)) {
                // UAParser's default parser is fetched on each call. ToString on the OS and UA
                // parts gives the text written to the export.
                var uap = UAParser.Parser.GetDefault();
                ClientInfo c = uap.Parse(json.Context.UserAgent);
                view.Os = c.OS.ToString();
                view.Browser = c.UA.ToString();
            }
            view.Ip = json?.Context?.Ip;
            // Email and login come from the stored record, not from the JSON, so they are filled
            // even when the payload fails to parse.
            view.Email = action.Email;
            view.Login = action.Login;
            var localizedDescription = LocalizeLegacyFolderTerms(GetUserActionDesc(json, action.Type, culture), culture);
            view.Description = action.Type == UserActionType.Report
                ? (string.IsNullOrWhiteSpace(action.Description) ? localizedDescription : action.Description)
                : (string.IsNullOrWhiteSpace(localizedDescription) ? action.Description : localizedDescription);
            view.EntityType = action.EntityType;
            view.OldValue = json?.OldValue;
            view.NewValue = json?.NewValue;
            // The module is derived only from the action type through UserActionsHelper.GetModule.
            view.Module = UserActionsHelper.GetModule(action.Type);
            // Here, unlike the view overload, the callback is skipped when parsing gave null. The
            // category and policy callbacks can therefore read json members directly.
            if (json is not null)
            {
                fill(json, view);
            }
            return view;
        }

        /// <summary>
        /// Deserializes JSON text into T and reports whether it succeeded. It returns false with
        /// default(T) for null or empty text. It also returns false when any error was raised
        /// during deserialization, even though result may still hold a partly filled object.
        /// </summary>
        private static bool TryParseJson<T>(string @this, out T result)
        {
            if (string.IsNullOrEmpty(@this))
            {
                result = default(T);
                return false;
            }

            bool success = true;
            // MissingMemberHandling.Error makes a JSON property with no matching member on T count
            // as an error. The Error handler then marks it as handled, so deserialization
            // continues instead of throwing.
            var settings = new JsonSerializerSettings
            {
                Error = (sender, args) => {
                    // The handler captures success by reference, so the flag reflects every error
                    // seen during the one DeserializeObject call below.
                    success = false;
                    args.ErrorContext.Handled = true;
                },
                MissingMemberHandling = MissingMemberHandling.Error
            };
            // If the handler marks an error as handled at the top level, DeserializeObject can
            // return default(T). Callers must therefore accept a null result even when the text
            // was not empty.
            result = JsonConvert.DeserializeObject<T>(@this, settings);
            return success;
        }

        /// <summary>
        /// Matches exactly the four types that MapExport maps to the open, edit and collaboration
        /// payload classes.
        /// </summary>
        private static bool IsDocumentMonitoring(UserActionType type)
        {
            return type is UserActionType.OpenDocumentFile
                or UserActionType.OpenDocumentVersion
                or UserActionType.EditDocumentStart
                or UserActionType.CollaborationStarted;
        }

        /// <summary>
        /// The fixed pattern and the invariant culture give the same text on any server locale,
        /// using day, month, four-digit year, then 24-hour time. A null input yields an empty
        /// string rather than a placeholder.
        /// </summary>
        private static string FormatExportDate(DateTime? value)
        {
            return value.HasValue
                ? value.Value.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture)
                : string.Empty;
        }

        /// <summary>
        /// Adds monitoring marks to already built view items. Items are matched to actions by list
        /// index, so views must be in the same order as actions. knownUsers is passed through to
        /// LoadMonitoringMarks and may be null.
        /// </summary>
        private void ApplyMonitoringMarks(
            IReadOnlyList<UserActionData> actions,
            IList<UserActionViewItem> views,
            string culture,
            MonitoringAudience audience,
            IReadOnlyDictionary<long, Storage.Server.Contracts.Models.User> knownUsers = null)
        {
            // The returned map is keyed by the index of the action in actions. Indexes with no
            // entry are left unchanged.
            var marks = LoadMonitoringMarks(actions, culture, audience, knownUsers);
            // The loop stops at the shorter of the two lists, so extra actions or views are never
            // touched and no index can go out of range.
            for (var i = 0; i < actions.Count && i < views.Count; i++)
            {
                if (!marks.TryGetValue(i, out var mark))
                {
                    continue;
                }

                // The mark is merged into the existing description through
                // DocumentMonitoringTexts.WithMark. This must run after GetView has set the
                // description, or the mark would be overwritten.
                views[i].Description = Services.Documents.DocumentMonitoringTexts.WithMark(views[i].Description, mark.DocumentMark);
                // The user name is replaced only by a non-blank mark name, so a blank mark keeps
                // the name already on the view.
                if (!string.IsNullOrWhiteSpace(mark.UserName))
                {
                    views[i].UserName = mark.UserName;
                }
            }
        }

        /// <summary>
        /// Export version of the method above. It relies on the same index alignment between
        /// actions and rows. It always passes null for known users and writes the mark's name into
        /// the row's User column.
        /// </summary>
        private void ApplyMonitoringMarks(
            IReadOnlyList<UserActionData> actions,
            IList<UserActionExportItem> rows,
            string culture,
            MonitoringAudience audience)
        {
            // No user lookup is supplied here, so whatever name LoadMonitoringMarks returns is
            // resolved without a caller-provided user map.
            var marks = LoadMonitoringMarks(actions, culture, audience, null);
            for (var i = 0; i < actions.Count && i < rows.Count; i++)
            {
                if (!marks.TryGetValue(i, out var mark))
                {
                    continue;
                }

                rows[i].Description = Services.Documents.DocumentMonitoringTexts.WithMark(rows[i].Description, mark.DocumentMark);
                if (!string.IsNullOrWhiteSpace(mark.UserName))
                {
                    // As in the view version, a blank mark name leaves the User value copied from
                    // the record by MapExport.
                    rows[i].User = mark.UserName;
                }
            }
        }
    }
}
