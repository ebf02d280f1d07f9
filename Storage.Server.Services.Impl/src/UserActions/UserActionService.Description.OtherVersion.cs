/*
 * Turns a recorded user action into a localized, human-readable description line.
 * GetUserActionDesc switches on the action type and casts the action to the JSON class that type
 * carries. It then hands GetDescription a formatting lambda; GetDescription picks the message
 * template for the culture from the _actionTypeMessages table and applies the lambda. The lambdas
 * fill the template placeholders with names, ids and flags read from the action, using
 * string.Format under the invariant culture, so numbers and booleans render the same way for every
 * culture. GetAuditUserName picks the best available label for a user. The two GetAccessLocalized
 * overloads translate access levels through _accessTypeLocalized and fall back to the raw value.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;
using Bsa.Search.Core;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Storage.Server.Contracts;
using Storage.Server.Common.Consts;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions
{
    public sealed partial class UserActionService : IUserActionService, IDisposable
    {
        /// <summary>
        /// Timing values held as static readonly TimeSpan fields, visible to every part of the
        /// partial class: 50 milliseconds, 250 milliseconds and 30 seconds.
        /// </summary>
        private static readonly TimeSpan AuditBatchDelay = TimeSpan.FromMilliseconds(50);
        private static readonly TimeSpan EnqueueTimeout = TimeSpan.FromMilliseconds(250);
        private static readonly TimeSpan PersistenceGateTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// A type with no case below yields string.Empty, but a handled type whose template is
        /// missing for the culture yields null from GetDescription, so callers can get either value
        /// for "no description". Each `as` cast gives null when the action is not of the expected
        /// class; the null-conditional reads then pass null arguments, which string.Format renders
        /// as empty text.
        /// </summary>
        private string GetUserActionDesc<T>(T action, UserActionType type, string culture = null)
            where T : UserActionJsonBase
        {
            // Types that share a case group share one lambda, so their templates must use the same
            // placeholder layout. string.Format throws FormatException for a placeholder index
            // beyond the arguments passed, for example a {2} in a template of the Download group,
            // which passes only two values.
            switch (type)
            {
                case UserActionType.DeleteCalendar:
                case UserActionType.DeleteSharedCalendar:
                    return GetDescription(action as DeleteCalendarUserActionJson, type, culture, (json, template) =>
                    {
                        // Only {0}, the calendar name, is filled.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.DownloadStarted:
                case UserActionType.UploadStarted:
                    return GetDescription(action as AddDocumentUserActionJson, type, culture, (json, template) =>
                    {
                        // The document name at {0} is the only argument for the started-transfer
                        // types.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name);
                    });
                case UserActionType.Download:
                case UserActionType.DownloadExternalLink:
                case UserActionType.Upload:
                    return GetDescription(action as AddLinkUserActionJson, type, culture, (json, template) =>
                    {
                        // {0} is the document name and {1} the parent version id taken from
                        // Content; a missing Content leaves {1} empty.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.Content?.ParentVersionId);
                    });
                case UserActionType.AddToFavorite:
                case UserActionType.MakeCommonFavorite:
                case UserActionType.RemoveFromFavorite:
                case UserActionType.RemoveCommonFavorite:
                    return GetDescription(action as AddDeleteFavoriteUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Entity?.Name);
                    });
                case UserActionType.GetFavorites:
                    return GetDescription(action as GetFavoriteUserActionJson, type, culture, (json, template) =>
                    {
                        // The template is returned verbatim, so the action data plays no part in
                        // this description.
                        return template;
                    });
                case UserActionType.GetDocumentList:
                    return GetDescription(action as GetDocumentsUserActionJson, type, culture, (json, template) =>
                    {
                        // A null category list is replaced by an empty one so the Select below
                        // does not throw on a missing list.
                        var shopCategories = json?.ShopCategories ?? new List<GetDocumentsUserAction_ShopCategory>();
                        // Six arguments fill {0} to {5}: publish flag, tags, account login,
                        // category ids, excluded apps and system bundle types, each list
                        // comma-joined. Example: tags ["a","b"] and categories with ids 3 and null
                        // give "a,b" and "3,0", since GetValueOrDefault turns a missing id into 0.
                        // A null list joins to an empty string.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Publish, String.Join(",", json?.Tags ?? new List<string>()), json?.Account?.Login, string.Join(",", shopCategories.Select(x => x.Id.GetValueOrDefault())), string.Join(",", json?.ExcluddedApps ?? new List<string>()), String.Join(",", json?.SystemBundleTypes ?? new List<string>()));
                    });
                case UserActionType.DownloadDocument:
                    return GetDescription(action as DownloadDocumentUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name);
                    });
                case UserActionType.UploadDocument:
                    return GetDescription(action as UploadDocumentUserActionJson, type, culture, (json, template) =>
                    {
                        // Three arguments: document name, parent version id and file id at {0},
                        // {1} and {2}.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.ParentVersionId, json?.FileId);
                    });
                case UserActionType.UpdateDocument:
                case UserActionType.AddDocument:
                case UserActionType.UploadDocumentToArchive:
                    return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name);
                    });
                case UserActionType.UploadNewDesignVersionDocument:
                    return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) =>
                    {
                        // Uses the same JSON class as the group above, but also passes the
                        // previous and the new file id at {1} and {2}.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.PrevFileId, json?.FileId);
                    });
                case UserActionType.EditDocument:
                    return GetDescription(action as DocumentEditUserActionJson, type, culture, (json, template) =>
                    {
                        // The edit JSON carries the document name directly rather than inside a
                        // Document object.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.DocumentName);
                    });
                case UserActionType.DeleteDocument:
                case UserActionType.ChangeDocumentDesignVersion:
                    return GetDescription(action as DeleteDocumentUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.RecoverDocument:
                case UserActionType.CopyDocument:
                case UserActionType.CopyDocumentToMy:
                case UserActionType.PinDocument:
                case UserActionType.ShareDocument:
                    return GetDescription(action as EntityShareUserActionJson, type, culture, (json, template) =>
                    {
                        // Four arguments: document name, entity name, access type and share URL at
                        // {0} to {3}; a template may use any subset of them.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.DocumentName, json?.EntityName, json?.AccessType, json?.ShareUrl);
                    });
                case UserActionType.DownloadDocumentFolder:
                case UserActionType.UnshareDocument:
                    return GetDescription(action as EntityShareUserActionJson, type, culture, (json, template) =>
                    {
                        // Same JSON class as the share group, but only {0} (document name) and {1}
                        // (access type) are filled.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.DocumentName, json?.AccessType);
                    });
                case UserActionType.SensitiveDataRuleHit:
                    return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        // {0} is the directory name and {1} the property that matched.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name, json?.Property);
                    });
                case UserActionType.DownloadAsArchive:
                case UserActionType.DownloadAsSingleFile:
                    return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.RestoreDirectory:
                    return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        // A null name becomes an empty string explicitly; the output is the same
                        // as passing null, since string.Format prints null as empty.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name ?? string.Empty);
                    });
                case UserActionType.DocumentMark:
                    return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) =>
                    {
                        // {0} is the current name, or empty when it is null, and {1} is the new
                        // name.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name ?? string.Empty, json?.NewName);
                    });
                case UserActionType.DocumentMarksChanged:
                case UserActionType.AutoCreateFilesAndFolders:
                    return GetDescription(action as DeleteEventActionJson, type, culture, (json, template) =>
                    {
                        // The name sits three levels deep in the event; a null at any level yields
                        // empty text.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Event?.Details?.Name ?? string.Empty);
                    });
                case UserActionType.DocumentLockUnlock:
                    return GetDescription(action as MoveDocumentUserActionJson, type, culture, (json, template) =>
                    {
                        // The Locked value is formatted invariantly, so a bool prints as True or
                        // False in every culture.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.Locked);
                    });
                case UserActionType.DocumentLockedChanged:
                    return GetDescription(action as MoveDocumentUserActionJson, type, culture, (json, template) =>
                    {
                        // {1} and {2} carry the locked value before and after the change, next to
                        // the document name at {0}.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.OldLockedValue, json?.NewLockedValue);
                    });
                case UserActionType.ClearDirectory:
                    return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.MoveDirectory:
                    return GetDescription(action as RestoreDirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        // {0} is the current directory name and {1} the destination name, both
                        // read from the request.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Request?.Current?.Name, json?.Request?.Dest?.Name);
                    });
                case UserActionType.DeleteDocumentAuto:
                    return GetDescription(action as DeleteDocumentUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json.Name);
                    });
                case UserActionType.DeleteDocumentManual:
                    return GetDescription(action as DeleteDocumentUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json.Name);
                    });
                case UserActionType.DeleteUser:
                    return GetDescription(action as DeleteUserUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.FromUser.Name);
                    });
                case UserActionType.MergeUser:
                    return GetDescription(action as DeleteUserUserActionJson, type, culture, (json, template) =>
                    {
                        // {0} is the source user's name and {1} the target user's name; either may
                        // be missing and print as empty.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name, json?.ToUser?.Name);
                    });
                case UserActionType.AddBlockUserUser:
                    return GetDescription(action as BlockUserUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name);
                    });
                case UserActionType.UpdateBlockUserUser:
                    return GetDescription(action as BlockUserUserActionJson, type, culture, (json, template) =>
                    {
                        // Same two-name layout as MergeUser, read from the block JSON.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name, json?.ToUser?.Name);
                    });
                case UserActionType.AddDirectory:
                    return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.CheckIn:
                    return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.CheckOut:
                    return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.DeleteDirectory:
                    return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.MoveDocument:
                    return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.DocumentArchiveUnarchive:
                    return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name);
                    });
                case UserActionType.DocumentArchiveNameChanged:
                    return GetDescription(action as DocumentUserActionJson, type, culture, (json, template) =>
                    {
                        // {1} adds the archive name after the document name.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.ArchiveName);
                    });
                case UserActionType.SendFileLogs:
                    return GetDescription(action as DirectoryUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
                    });
                case UserActionType.Impersonation:
                    return GetDescription(action as ImpersonationUserActionJson, type, culture, (json, template) =>
                    {
                        // The actor and the target are each labelled through GetAuditUserName, so
                        // the template receives a name, a login or a numeric id, whichever is
                        // present first.
                        return string.Format(CultureInfo.InvariantCulture, template, GetAuditUserName(json?.ActorName, json?.ActorLogin, json?.ActorUserId), GetAuditUserName(json?.TargetName, json?.TargetLogin, json?.TargetUserId));
                    });
                case UserActionType.Login:
                case UserActionType.Logout:
                case UserActionType.PasswordChanged:
                case UserActionType.ChangeRole:
                case UserActionType.PhotoChanged:
                case UserActionType.MergeUserSucceded:
                case UserActionType.MergeUserFailed:
                case UserActionType.DeleteUserStateSucceded:
                case UserActionType.DeleteUserStateFailed:
                case UserActionType.ChangeUserStatus:
                case UserActionType.UpdateBlockUserUserNoPerm:
                case UserActionType.AddBlockUserUserNoPerm:
                case UserActionType.DeleteUserNoPerm:
                case UserActionType.MergeUserNoPerm:
                case UserActionType.SensitiveDataRuleHitFile:
                case UserActionType.AuthFailed:
                case UserActionType.System:
                    // These templates are returned verbatim. No string.Format runs, so a literal
                    // "{0}" in such a template stays in the output as written.
                    return GetDescription(action as UserActionJsonBase, type, culture, (json, template) =>
                    {
                        return template;
                    });
                case UserActionType.AddEvent:
                    return GetDescription(action as AddEventUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Event?.Name);
                    });
                case UserActionType.DirectoryOpenUid:
                    return GetDescription(action as DirectoryOpenUidUserActionJson, type, culture, (json, template) =>
                    {
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Request.Current.Name);
                    });
                case UserActionType.ProjectFlexibleTableLinkUpdated:
                case UserActionType.ProjectFlexibleTableLinkAdded:
                case UserActionType.ProjectFlexibleTableLinkDeleted:
                    return GetDescription(action as ProjectFlexibleTableLinkUserActionJson, type, culture, (json, template) =>
                    {
                        // {0} is the project id and {1} the table id of the link; a missing Link
                        // leaves both empty.
                        return string.Format(CultureInfo.InvariantCulture, template, json?.Link?.ProjectId, json?.Link?.TableId);
                    });
                // Types that are not listed produce string.Empty without looking up any template.
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Fallback order is name, then login, then a positive id, then empty. Example: name " ",
        /// login null and userId 42 give "42". With userId 0, a negative value or null, the result
        /// is "".
        /// </summary>
        private static string GetAuditUserName(string name, string login, long? userId)
        {
            if (!string.IsNullOrWhiteSpace(name))
                return name;

            if (!string.IsNullOrWhiteSpace(login))
                return login;

            // GetValueOrDefault turns null into 0, so this check also guards the userId.Value read
            // below.
            if (userId.GetValueOrDefault() > 0)
                return userId.Value.ToString(CultureInfo.InvariantCulture);

            return string.Empty;
        }

        /// <summary>
        /// A blank culture is treated as "ru". The result is null when the culture has no
        /// dictionary or the dictionary has no entry for the type; no other culture is tried.
        /// format is called only when a template was found, so the lambdas never receive a null
        /// template.
        /// </summary>
        private string GetDescription<T>(T json, UserActionType type, string culture, Func<T, string, string> format)
        {
            if (string.IsNullOrWhiteSpace(culture))
                culture = "ru";

            if (_actionTypeMessages.TryGetValue(culture, out var dict) && dict.TryGetValue(type, out var message))
            {
                return format(json, message);
            }

            return null;
        }

        /// <summary>
        /// A blank culture falls back to CultureConst.Default rather than the "ru" that
        /// GetDescription uses. A missing translation returns the enum's ToString, which is the
        /// member name, or the number for a value that matches no member.
        /// </summary>
        private string GetAccessLocalized(AccessType accessType, string culture)
        {
            if (string.IsNullOrWhiteSpace(culture))
                culture = CultureConst.Default;

            if (_accessTypeLocalized.TryGetValue(culture, out var dict) && dict.TryGetValue(accessType, out var message))
            {
                return message;
            }

            return accessType.ToString();
        }

        private string GetAccessLocalized(string accessType, string culture)
        {
            // Trim removes padding before parsing. Parsing ignores case anyway, but upper-casing
            // shapes the fallback text: an unknown " custom " comes back as "CUSTOM".
            // Enum.TryParse also accepts numeric strings, so "2" parses to the value 2 even if no
            // member has that value.
            accessType = accessType.Trim().ToUpperInvariant();
            if (Enum.TryParse<AccessType>(accessType, true, out var parsed))
            {
                return GetAccessLocalized(parsed, culture);
            }

            // A blank or whitespace-only input trims to an empty string, which fails TryParse and
            // ends up here as empty.
            if (string.IsNullOrWhiteSpace(accessType))
                return string.Empty;

            // Text that matches no enum member is returned trimmed and upper-cased rather than
            // translated.
            return accessType;
        }

        /// <summary>
        /// Resolves the template in the same way as the overload above, with the same "ru" default
        /// and a null result when no template is found, then passes json and the template to
        /// format.
        /// </summary>
        private string GetDescription<T>(T json, UserActionType type, int index, string culture, Func<T, string, string> format)
        {
            if (string.IsNullOrWhiteSpace(culture))
                culture = "ru";

            if (_actionTypeMessages.TryGetValue(culture, out var dict) && dict.TryGetValue(type, out var message))
            {
                return format(json, message);
            }

            return null;
        }
    }
}
