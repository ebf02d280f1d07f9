/*
 * Turns stored user action records into export rows and display items. MapExport copies the
 * record's fixed columns and then uses the action type to pick the JSON payload class. It passes
 * that class to the export GetView, which parses the record's JSON, fills IP, OS and browser,
 * e-mail, login, description and module, and then runs a per-type fill callback. The other GetView
 * builds a display item instead and keeps only the old/new value pairs that actually changed. Both
 * overloads parse through TryParseJson, and GetLocationActionType reads a localized action type
 * name from the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    /// <summary>
    /// Сервис работы с журналом действий пользователей
    /// </summary>
    public sealed partial class UserActionService : IUserActionService, IDisposable
    {
        /// <summary>
        /// Product comes from the service's _product field, not from the record; every other
        /// initial column is copied straight from the data.
        /// </summary>
        private UserActionExportItem MapExport(UserActionData data, string culture)
        {
            var item = new UserActionExportItem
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

            // Action types not listed here return the item as built above, with no JSON parsing,
            // so Ip, Os, Browser, Email, Login and Module stay unset and Description stays the
            // stored one.
            switch (data.Type)
            {
                case UserActionType.AddDocument:
                case UserActionType.ProjectUploadDocument:
                    // An empty callback means the export row gets only the shared fields set in
                    // GetView; the payload class still decides which JSON properties are read.
                    return GetView<AddDocumentUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.EditProjectPermissions:
                case UserActionType.ProjectEditPermissions:
                    return GetView<UserActionJsonBase>(data, item, (json, view) => { }, culture);
                case UserActionType.ProjectFlexibleTableCardRejected:
                    return GetView<ImpersonationUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.ProjectFlexibleTableCardEdited:
                    return GetView<UserActionJsonBase>(data, item, (json, view) => { }, culture);
                case UserActionType.DeleteDocument:
                case UserActionType.DeleteDocumentVersion:
                case UserActionType.ProjectDeleteDocument:
                case UserActionType.ProjectDeleteDocumentVersion:
                    return GetView<DeleteDocumentUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.CreateDirectory:
                case UserActionType.DeleteDirectory:
                case UserActionType.ProjectCreateDirectory:
                case UserActionType.ProjectDeleteDirectory:
                    return GetView<DirectoryUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.YourCloudDocumentRequest:
                    return GetView<DocumentUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.DeleteCalendarEvent:
                case UserActionType.DeleteCalendarEvents:
                    // Overload resolution picks the FillView whose parameters accept this payload
                    // type and an export item, so that overload adds the type-specific columns.
                    return GetView<DeleteCalendarUserActionJson>(data, item, FillView, culture);
                case UserActionType.AddFavorite:
                    return GetView<AddDeleteFavoriteUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.DeleteFavorite:
                case UserActionType.AddToFavorites:
                case UserActionType.RemoveFromFavorites:
                    return GetView<AddDeleteFavoriteUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.ConvertAddToStorageLink:
                case UserActionType.ConvertCopyToStorageLink:
                case UserActionType.ConvertMoveToStorageLink:
                    return GetView<AddLinkUserActionJson>(data, item, FillView, culture);
                case UserActionType.DownloadDocument:
                    return GetView<DownloadDocumentUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.UploadDocument:
                    return GetView<UploadDocumentUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.DownloadDocumentByLink:
                    return GetView<DownloadDocumentByLinkUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.DocumentOpen:
                case UserActionType.DocumentOpenCurrentVersion:
                    return GetView<DocumentOpenUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.DocumentEdit:
                    return GetView<DocumentEditUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.RevokeShareToLink:
                case UserActionType.CreateShareToLink:
                case UserActionType.RevokeShareToUserInOutLink:
                case UserActionType.EditPermission:
                case UserActionType.RevokePermission:
                    // These types and the two in the next group use the same payload class and
                    // FillView, so they produce the same kind of row.
                    return GetView<EntityShareUserActionJson>(data, item, FillView, culture);
                case UserActionType.CreateLabel:
                case UserActionType.CreateShareToEmail:
                    return GetView<EntityShareUserActionJson>(data, item, FillView, culture);
                case UserActionType.DeleteEvents:
                case UserActionType.ProjectDeleteEvents:
                    return GetView<DeleteEventActionJson>(data, item, FillView, culture);
                case UserActionType.GetDocuments:
                    return GetView<GetDocumentsUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.RecoveryDirectory:
                    return GetView<RestoreDirectoryUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.CopyDocument:
                case UserActionType.MoveDocument:
                    return GetView<MoveDocumentUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.DeleteUser:
                case UserActionType.CheckForDeleteUser:
                    return GetView<DeleteUserUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.BlockUser:
                case UserActionType.UnblockUser:
                    return GetView<BlockUserUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.AddProject:
                case UserActionType.SetProjectExported:
                case UserActionType.SetProjectUnexported:
                case UserActionType.SetProjectLocked:
                case UserActionType.SetProjectUnlocked:
                    return GetView<UserActionJsonBase>(data, item, (json, view) => { }, culture);
                case UserActionType.CreateDirectoryInBin:
                case UserActionType.RenameTrashDir:
                case UserActionType.ProjectCopyCreateDirectory:
                case UserActionType.DeleteDirectoryPermanently:
                case UserActionType.MoveDirectory:
                    return GetView<DirectoryUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.RestoreDocument:
                case UserActionType.RestoreDocumentVersion:
                case UserActionType.DeleteDocumentVersionPermanently:
                case UserActionType.DeleteDocumentPermanently:
                case UserActionType.RestoreDocumentToDirectory:
                    return GetView<DocumentUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.AddEvent:
                    return GetView<AddEventUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.OpenByUidDirectory:
                    return GetView<DirectoryOpenUidUserActionJson>(data, item, (json, view) => { }, culture);
                case UserActionType.ProjectFlexibleTableLinkCreated:
                case UserActionType.ProjectFlexibleTableLinkEdited:
                case UserActionType.ProjectFlexibleTableLinkRemoved:
                    return GetView<ProjectFlexibleTableLinkUserActionJson>(data, item, (json, view) => { }, culture);
                default:
                    // Returning the item unchanged keeps unknown or newer action types exportable
                    // with their basic columns.
                    return item;
            }
        }

        /// <summary>
        /// Builds a display item from the parsed payload. It ignores TryParseJson's result, so it
        /// uses whatever object the deserializer produced even when an error was flagged, and a
        /// null object leaves the payload-based fields null.
        /// </summary>
        private UserActionViewItem GetView<T>(UserActionData action, UserActionViewItem view, Action<T, UserActionViewItem> fill, string culture) where T : UserActionJsonBase
        {
            TryParseJson<T>(action.Json, out var parsed);

            view.Ip = parsed?.Context?.Ip;
            view.Titles = new List<UserActionTitles>();
            var description = LocalizeLegacyFolderTerms(GetUserActionDesc<T>(parsed, action.Type, culture), culture);
            // For ApplicationError the stored description wins and the generated one is only a
            // fallback when it is blank; for every other type it is the reverse. For example, an
            // ApplicationError with stored text "Timeout" shows "Timeout" whatever the generated
            // text is.
            view.Description = action.Type == UserActionType.ApplicationError
                ? string.IsNullOrWhiteSpace(action.Description) ? description : action.Description
                : string.IsNullOrWhiteSpace(description) ? action.Description : description;
            view.OldValue = parsed?.OldValue;
            view.NewValue = parsed?.NewValue;
            
            view.OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>();
            view.NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>();

            // A key is kept only when it exists in both dictionaries and its two lists share no
            // string. For example, old ["a","b"] against new ["b","c"] is dropped because "b" is
            // common, while old ["a"] against new ["c"] is kept. Keys present in only one
            // dictionary are dropped.
            if (parsed?.OldValues != null && parsed?.NewValues != null)
            {
                foreach (var oldValue in parsed.OldValues)
                {
                    if (parsed.NewValues.TryGetValue(oldValue.Key, out var newValue))
                    {
                        // The identity-key Join is an inner join on equal strings, so Any is true
                        // as soon as one value appears in both lists.
                        var any = oldValue.Value.Join(newValue, s => s, s => s, (s, s1) => s).Any();
                        if (any)
                            continue;

                        view.OldValues.Add(oldValue.Key, oldValue.Value);
                        view.NewValues.Add(oldValue.Key, newValue);
                    }
                }
            }
            else
            {
                // When either dictionary is missing, the raw payload dictionaries replace the
                // empty ones created above, so either property can end up null.
                view.NewValues = parsed?.NewValues;
                view.OldValues = parsed?.OldValues;
            }

            // The callback runs last so it can add to or overwrite anything set above.
            fill.Invoke(parsed, view);

            return view;
        }

        private UserActionExportItem GetView<T>(UserActionData action, UserActionExportItem view, Action<T, UserActionExportItem> fill, string culture) where T : UserActionJsonBase
        {
            TryParseJson<T>(action.Json, out var parsed);

            // OS and browser are derived only when a user agent string is present; otherwise these
            // columns keep whatever the item already had.
            if (!string.IsNullOrEmpty(parsed?.Context?.UserAgent))
            {
                var parser = UAParser.Parser.GetDefault();
                // The UAParser result splits into OS and user agent (browser) parts, and their
                // ToString forms become the text columns.
                var info = parser.Parse(parsed.Context.UserAgent);
                view.Os = info.OS.ToString();
                view.Browser = info.UA.ToString();
            }

            view.Ip = parsed?.Context?.Ip;
            view.Email = action.Email;
            view.Login = action.Login;
            // The description follows the same ApplicationError rule as the display overload.
            var description = LocalizeLegacyFolderTerms(GetUserActionDesc(parsed, action.Type, culture), culture);
            view.Description = action.Type == UserActionType.ApplicationError
                ? string.IsNullOrWhiteSpace(action.Description) ? description : action.Description
                : string.IsNullOrWhiteSpace(description) ? action.Description : description;
            view.EntityType = action.EntityType;
            view.OldValue = parsed?.OldValue;
            view.NewValue = parsed?.NewValue;
            // The module name is derived from the action type alone, not from the payload.
            view.Module = UserActionsHelper.GetModule(action.Type);
            // Unlike the display overload, this one skips the callback when parsing produced no
            // object, so fill methods always receive a non-null payload.
            if (parsed != null)
            {
                fill.Invoke(parsed, view);
            }
            return view;
        }
        /// <summary>
        /// A null or empty string gives the type's default and false without calling the
        /// deserializer.
        /// </summary>
        private static bool TryParseJson<T>(string @this, out T result)
        {
            if (string.IsNullOrEmpty(@this))
            {
                result = default;
                return false;
            }

            // The error handler captures this local, so one failure anywhere in the document turns
            // the result false while deserialization continues.
            bool success = true;
            var settings = new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    success = false;
                    // Marking the error handled stops Json.NET from throwing, so callers always
                    // get a value and must check the returned flag to know whether parsing was
                    // clean.
                    args.ErrorContext.Handled = true;
                },
                MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Error
            };
            // The result is assigned even when errors were flagged, so it may be partly filled or
            // null.
            result = JsonConvert.DeserializeObject<T>(@this, settings);
            return success;
        }

        private string GetLocationActionType(string culture, string typeCode)
        {
            // A blank culture falls back to Russian names.
            if (string.IsNullOrWhiteSpace(culture))
                culture = "ru";
            var action = _userActionRepository.GetActionTypeByCode(culture, typeCode);
            // Returns null when the repository has no action type for this culture and code.
            return action?.Name;
        }
    }
}
