/*
 * Builds the display text for user-action audit entries, as part of the partial UserActionService.
 * TryGetLocalized resolves per-culture templates and names by walking the culture lookup chain,
 * and GetDescription passes a found template to a formatter delegate. The delegates are usually
 * members of the nested DescriptionFormatters<T>, which fill template placeholders from the
 * action's JSON payload. ViewTitleContext appends clickable titles (files, folders, users, links)
 * to a view item and reads its view, service, culture and data fields, so a caller must set those
 * fields before calling its methods. ExportItemMappers fills ObjectId and Page on export rows,
 * writing an empty string when the payload is null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.UserImport;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Common.Extensions;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class UserActionService : IUserActionService, IDisposable
{
    /// <summary>
    /// Static readonly timing values shared by every instance of the partial class: 50 ms, 250 ms
    /// and 30 s.
    /// </summary>
    private static readonly TimeSpan AuditBatchDelay = TimeSpan.FromMilliseconds(50);
    private static readonly TimeSpan EnqueueTimeout = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan PersistenceGateTimeout = TimeSpan.FromSeconds(30);

    private sealed class MonitoringMark
    {
        public string DocumentMark { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>
    /// CustomerIds is a HashSet, so membership checks do not depend on how many ids it holds.
    /// </summary>
    private sealed class MonitoringAudience
    {
        public bool MaskForeignNames { get; set; }

        public HashSet<int> CustomerIds { get; set; }
    }

    /// <summary>
    /// Picks the first usable identity for an audit line: a non-blank name, else a non-blank login,
    /// else the positive user id as invariant digits, else an empty string. For example, name " ",
    /// login "admin" and id 42 give "admin"; name and login null with id 42 give "42". A null or
    /// non-positive id gives "" because a lifted comparison with null is false.
    /// </summary>
    private static string GetAuditUserName(string name, string login, long? userId)
    {
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        if (!string.IsNullOrWhiteSpace(login))
        {
            return login;
        }

        return userId > 0
            ? userId.Value.ToString(CultureInfo.InvariantCulture)
            : string.Empty;
    }

    /// <summary>
    /// Returns null when no culture in the lookup chain has a message for this action type, so the
    /// formatter runs only with a real template.
    /// </summary>
    private string GetDescription<T>(T json, UserActionType type, string culture, Func<T, string, string> format)
    {
        if (!TryGetLocalized(_actionTypeMessages, culture, type, out var template))
        {
            return null;
        }

        return format(json, template);
    }

    /// <summary>
    /// Builds the lookup key from the enum member name, so a mode member M is looked up as
    /// "ImportUsersM" in the action type names. Unknown skips the lookup, and a missing
    /// localization also returns the caller's fallback, which is usually the existing type name.
    /// </summary>
    private string GetImportUsersTypeName(UserImportMode mode, string culture, string fallback)
    {
        if (mode == UserImportMode.Unknown)
        {
            return fallback;
        }

        var key = $"ImportUsers{mode}";

        if (!TryGetLocalized(_actionTypeNames, culture, key, out var localized))
        {
            return fallback;
        }

        return localized;
    }

    /// <summary>
    /// Falls back to the enum's ToString name when no culture in the chain localizes this access
    /// type.
    /// </summary>
    private string GetAccessLocalized(AccessType accessType, string culture)
    {
        if (!TryGetLocalized(_accessTypeLocalized, culture, accessType, out var localized))
            return accessType.ToString();

        return localized;
    }

    /// <summary>
    /// Normalizes the text by trimming and upper-casing before a case-insensitive enum parse. A
    /// numeric string such as "7" also parses, as value 7, which then localizes or prints as "7".
    /// Text that names no member comes back trimmed and upper-cased, so " foo " returns "FOO" if
    /// FOO is not a member, and whitespace-only text returns "". Null input would fail at Trim.
    /// </summary>
    private string GetAccessLocalized(string accessType, string culture)
    {
        accessType = accessType.Trim().ToUpperInvariant();
        if (Enum.TryParse<AccessType>(accessType, true, out var parsed))
        {
            return GetAccessLocalized(parsed, culture);
        }

        return string.IsNullOrWhiteSpace(accessType) ? string.Empty : accessType;
    }

    /// <summary>
    /// Same lookup and formatting as the overload without index. The index argument is not read
    /// here.
    /// </summary>
    private string GetDescription<T>(T json, UserActionType type, int index, string culture, Func<T, string, string> format)
    {
        if (!TryGetLocalized(_actionTypeMessages, culture, type, out var template))
        {
            return null;
        }

        return format(json, template);
    }

    /// <summary>
    /// Tries each culture key in the order GetCultureLookupChain yields them. The first culture
    /// that has both a dictionary and an entry for the key wins, so a culture with a partial
    /// dictionary falls through to later keys. value is reset to null on a miss because out
    /// parameters must be assigned on every path.
    /// </summary>
    private static bool TryGetLocalized<TKey>(
        Dictionary<string, Dictionary<TKey, string>> byCulture,
        string culture,
        TKey key,
        out string value)
    {
        foreach (var cultureKey in culture.GetCultureLookupChain())
        {
            if (byCulture.TryGetValue(cultureKey, out var messages)
                && messages.TryGetValue(key, out value))
            {
                return true;
            }
        }

        value = null;
        return false;
    }

    private sealed partial class ViewTitleContext
    {
        /// <summary>
        /// Target view that most methods here append titles to. It must be non-null before any Add
        /// method runs.
        /// </summary>
        public Storage.Server.Services.UserActions.Entities.UserActionViewItem view;

        /// <summary>
        /// Owning service, used for its message settings when building document, folder and profile
        /// URLs.
        /// </summary>
        public Storage.Server.Services.Impl.UserActions.UserActionService service;

        public string culture;

        /// <summary>
        /// Stored action data. AddLinkEntityTitle reads its EntityType, so it must be set before
        /// that call.
        /// </summary>
        public Storage.Server.Dal.UserActions.Entities.UserActionData data;

        /// <summary>
        /// Adds a file title only when the document name is non-blank, then a folder title only
        /// when DirectoryName is non-blank. The two checks are independent, so a payload may yield
        /// zero, one or two titles.
        /// </summary>
        internal void AddDocumentTitles(AddDocumentUserActionJson json, Storage.Server.Services.UserActions.Entities.UserActionViewItem item)
        {
            if (!string.IsNullOrWhiteSpace(json?.GetDocName()))
            {
                view.Titles.Add(new Storage.Server.Services.UserActions.Entities.UserActionTitles
                {
                    Title = json.GetDocName(),
                    Url = Storage.Server.Services.UserActions.UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.Id),
                    Type = EntityTypes.File
                });
            }

            if (!string.IsNullOrWhiteSpace(json?.DirectoryName))
            {
                view.Titles.Add(new Storage.Server.Services.UserActions.Entities.UserActionTitles
                {
                    Title = UserActionService.LocalizeDirectoryName(json.DirectoryName, culture),
                    Url = Storage.Server.Services.UserActions.UserActionsHelper.GetFolderUrl(service._messageSettingsService, json?.DirectoryId),
                    Type = EntityTypes.Folder
                });
            }
        }

        /// <summary>
        /// Unlike most methods here, this one appends to the item argument, not the view field. A
        /// profile title is added only for a positive target user id. The name then comes from
        /// GetAuditUserName, so a blank name and login still yield the id digits, e.g. "42".
        /// </summary>
        internal void AddImpersonationTitles(ImpersonationUserActionJson json, Storage.Server.Services.UserActions.Entities.UserActionViewItem item)
        {
            var targetUserName = GetAuditUserName(json?.TargetName, json?.TargetLogin, json?.TargetUserId);

            if (json?.TargetUserId > 0 && !string.IsNullOrWhiteSpace(targetUserName))
            {
                item.Titles.Add(new Storage.Server.Services.UserActions.Entities.UserActionTitles
                {
                    Title = targetUserName,
                    Url = Storage.Server.Services.UserActions.UserActionsHelper.GetProfileUrl(
                        service._messageSettingsService,
                        json.TargetUserId),
                    Type = EntityTypes.User
                });
            }
        }

        /// <summary>
        /// Overwrites the type name with the mode-specific localization. A null payload maps to
        /// Unknown, which keeps the current TypeName.
        /// </summary>
        internal void ApplyImportUsersTypeName(ImportUsersUserActionJson json, Storage.Server.Services.UserActions.Entities.UserActionViewItem item)
        {
            item.TypeName = service.GetImportUsersTypeName(json?.Mode ?? UserImportMode.Unknown, culture, item.TypeName);
        }

        /// <summary>
        /// Adds a file title only when Name is non-blank.
        /// </summary>
        internal void AddDeleteDocumentTitles(DeleteDocumentUserActionJson json, Storage.Server.Services.UserActions.Entities.UserActionViewItem item)
        {
            if (!string.IsNullOrWhiteSpace(json?.Name))
            {
                view.Titles.Add(new Storage.Server.Services.UserActions.Entities.UserActionTitles
                {
                    Title = json?.Name,
                    Url = Storage.Server.Services.UserActions.UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.Id),
                    Type = EntityTypes.File
                });
            }

            // When DirectoryName is null, the directory id's invariant text stands in, so id 15
            // produces a folder title from "15". An empty-string DirectoryName is not null, so ??
            // does not fall back and no folder title is added.
            if (!string.IsNullOrWhiteSpace(json?.DirectoryName ?? json?.DirectoryId.ToString(CultureInfo.InvariantCulture)))
            {
                view.Titles.Add(new Storage.Server.Services.UserActions.Entities.UserActionTitles
                {
                    Title = UserActionService.LocalizeDirectoryName(json?.DirectoryName ?? json.DirectoryId.ToString(CultureInfo.InvariantCulture), culture),
                    Url = Storage.Server.Services.UserActions.UserActionsHelper.GetFolderUrl(service._messageSettingsService, json.DirectoryId),
                    Type = EntityTypes.Folder
                });
            }
        }

        /// <summary>
        /// Uses the favorited entity's name and id and always marks the title as a file.
        /// </summary>
        internal void AddFavoriteTitles(AddDeleteFavoriteUserActionJson json, Storage.Server.Services.UserActions.Entities.UserActionViewItem item)
        {
            if (!string.IsNullOrWhiteSpace(json?.Entity?.Name))
            {
                view.Titles.Add(new Storage.Server.Services.UserActions.Entities.UserActionTitles
                {
                    Title = json?.Entity?.Name,
                    Url = Storage.Server.Services.UserActions.UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.Entity?.Id),
                    Type = EntityTypes.File
                });
            }
        }

        /// <summary>
        /// Requires both a non-blank link URL and a non-blank name. The stored URL is used as the
        /// title link as-is, not rebuilt from message settings.
        /// </summary>
        internal void AddLinkTitles(AddLinkUserActionJson json, Storage.Server.Services.UserActions.Entities.UserActionViewItem item)
        {
            if (!string.IsNullOrWhiteSpace(json?.LinkDataModel?.Url)
                && !string.IsNullOrWhiteSpace(json.Name))
            {
                view.Titles.Add(new Storage.Server.Services.UserActions.Entities.UserActionTitles
                {
                    Title = json.Name,
                    Url = json.LinkDataModel?.Url,
                    Type = EntityTypes.File
                });
            }
        }

        /// <summary>
        /// The title text is the localized name of data.EntityType rather than anything in the
        /// payload, and the link is the stored URL.
        /// </summary>
        internal void AddLinkEntityTitle(AddLinkUserActionJson json, Storage.Server.Services.UserActions.Entities.UserActionViewItem item)
        {
            UserActionService.AddToTitles(
                Storage.Server.Services.UserActions.UserActionsHelper.EntityTypeName(data.EntityType, culture),
                json?.LinkDataModel?.Url,
                view,
                data.EntityType,
                null);
        }

        /// <summary>
        /// Passes the document name and a document URL straight to AddToTitles, with no blank check
        /// of its own.
        /// </summary>
        internal void AddDownloadDocumentTitles(DownloadDocumentUserActionJson json, Storage.Server.Services.UserActions.Entities.UserActionViewItem item)
        {
            UserActionService.AddToTitles(
                json?.Document?.Name,
                Storage.Server.Services.UserActions.UserActionsHelper.GetDocumentUrl(service._messageSettingsService, json?.Document?.Id),
                view, EntityTypes.File, null);
        }
    }

    [Serializable]
    private sealed class ExportItemMappers
    {
        /// <summary>
        /// Shared instance whose methods serve as delegates when building export rows.
        /// </summary>
        public static readonly UserActionService.ExportItemMappers Instance = new UserActionService.ExportItemMappers();

        internal string GetParticipantUserName(DocumentCollaborationParticipantJson x)
        {
            return x.UserName;
        }

        /// <summary>
        /// When json is null, the whole ?. chain is null and ObjectId becomes "". Otherwise it is
        /// the id as invariant digits.
        /// </summary>
        internal void SetDeleteCalendarObjectId(DeleteCalendarUserActionJson json, UserActionExportItem item)
        {
            item.ObjectId = json?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// ObjectId comes from the link's entity id and Page from the stored URL. Page stays null
        /// when LinkDataModel or its URL is missing.
        /// </summary>
        internal void SetAddLinkObjectId(AddLinkUserActionJson json, UserActionExportItem item)
        {
            item.ObjectId = json?.Link?.EntityId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            item.Page = json?.LinkDataModel?.Url;
        }

        internal string GetCollaboratorUserName(DocumentCollaborationParticipantJson x)
        {
            return x.UserName;
        }

        /// <summary>
        /// Only the first entity's id is exported. An empty or null entity list gives "".
        /// </summary>
        internal void SetSharedEntityObjectId(EntityShareUserActionJson json, UserActionExportItem item)
        {
            item.ObjectId = json?.Entities?.FirstOrDefault()?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        internal void SetUnsharedEntityObjectId(EntityShareUserActionJson json, UserActionExportItem item)
        {
            item.ObjectId = json?.Entities?.FirstOrDefault()?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        internal void SetDeleteEventObjectId(DeleteEventActionJson json, UserActionExportItem item)
        {
            item.ObjectId = json?.Event?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Renders one keyed value list as "Key=v1 v2". For example, Recipients with ["a", "b"]
        /// gives "Recipients=a b", and an empty list gives "Recipients=".
        /// </summary>
        internal string FormatJsonValue(KeyValuePair<UserActionJsonValueKeys, List<string>> y)
        {
            return $"{y.Key}={string.Join(" ", y.Value)}";
        }

        internal string FormatExportJsonValue(KeyValuePair<UserActionJsonValueKeys, List<string>> y)
        {
            return $"{y.Key}={string.Join(" ", y.Value)}";
        }
    }

    [Serializable]
    private sealed class DescriptionFormatters<T>
        where T : UserActionJsonBase
    {
        /// <summary>
        /// A static field in a generic class exists once per closed type, so each T gets its own
        /// Instance.
        /// </summary>
        public static readonly UserActionService.DescriptionFormatters<T> Instance = new UserActionService.DescriptionFormatters<T>();

        /// <summary>
        /// Every formatter fills positional placeholders with string.Format under the invariant
        /// culture. A null argument renders as empty text, and a template referring to more
        /// arguments than are passed throws FormatException.
        /// </summary>
        internal string FormatDeleteCalendar(DeleteCalendarUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Name);
        }

        internal string FormatFavorite(AddDeleteFavoriteUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Entity?.Name);
        }

        /// <summary>
        /// Templates for this action take no arguments and are returned unchanged.
        /// </summary>
        internal string FormatGetFavorite(GetFavoriteUserActionJson json, string template)
        {
            return template;
        }

        internal string FormatDownloadDocument(DownloadDocumentUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name);
        }

        internal string FormatDocument(DocumentUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name);
        }

        /// <summary>
        /// Fills {0} with the document name, {1} with the previous file id and {2} with the new
        /// file id. For example, "{0}: {1} -&gt; {2}" with "a.txt", 3 and 4 gives "a.txt: 3 -&gt;
        /// 4".
        /// </summary>
        internal string FormatDocumentVersion(DocumentUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.PrevFileId, json?.FileId);
        }

        internal string FormatDocumentEdit(DocumentEditUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.DocumentName);
        }

        internal string FormatDocumentCollaboration(DocumentCollaborationUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.DocumentName);
        }

        internal string SelectEntityName(UserActionEntity x)
        {
            return x.Name;
        }

        internal string SelectSharedEntityName(UserActionEntity x)
        {
            return x.Name;
        }

        /// <summary>
        /// Predicate that selects the recipients entry from a keyed value collection.
        /// </summary>
        internal bool IsRecipientsValue(KeyValuePair<UserActionJsonValueKeys, List<string>> x)
        {
            return x.Key == UserActionJsonValueKeys.Recipients;
        }

        internal string SelectUnsharedEntityName(UserActionEntity x)
        {
            return x.Name;
        }

        internal string SelectRevokedEntityName(UserActionEntity x)
        {
            return x.Name;
        }

        internal bool IsRevokedRecipientsValue(KeyValuePair<UserActionJsonValueKeys, List<string>> x)
        {
            return x.Key == UserActionJsonValueKeys.Recipients;
        }

        /// <summary>
        /// A null old name becomes "", while a null new name renders empty through string.Format.
        /// </summary>
        internal string FormatRename(DocumentUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Name ?? string.Empty, json?.NewName);
        }

        internal string FormatDeleteEvent(DeleteEventActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Event?.Details?.Name ?? string.Empty);
        }

        /// <summary>
        /// Reads json.Name without a null check, so the payload must be non-null here.
        /// </summary>
        internal string FormatDeleteDocument(DeleteDocumentUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json.Name);
        }

        internal string FormatDeleteDocumentPermanently(DeleteDocumentUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json.Name);
        }

        internal string FormatDeleteUser(DeleteUserUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name);
        }

        /// <summary>
        /// Fills {0} with the removed user's name and {1} with the user named by ToUser.
        /// </summary>
        internal string FormatDeleteUserTransfer(DeleteUserUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name, json?.ToUser?.Name);
        }

        /// <summary>
        /// The cast makes the NewValue member declared on UserActionJsonBase the one read for {1}.
        /// </summary>
        internal string FormatBlockUser(BlockUserUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name, ((Storage.Server.Services.UserActions.Entities.UserActionJsonBase)json)?.NewValue);
        }

        internal string FormatBlockUserTransfer(BlockUserUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.FromUser?.Name, json?.ToUser?.Name);
        }

        internal string FormatArchive(DocumentUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Document?.Name, json?.ArchiveName);
        }

        /// <summary>
        /// Both actor and target go through GetAuditUserName, so each falls back from name to login
        /// to positive id before filling {0} and {1}.
        /// </summary>
        internal string FormatImpersonation(ImpersonationUserActionJson json, string template)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                template,
                GetAuditUserName(json?.ActorName, json?.ActorLogin, json?.ActorUserId),
                GetAuditUserName(json?.TargetName, json?.TargetLogin, json?.TargetUserId));
        }

        internal string FormatTemplateOnly(UserActionJsonBase json, string template)
        {
            return template;
        }

        /// <summary>
        /// Plain text, not template-based. For example, a policy "Size" with id 3 and reason "too
        /// large" gives "Size (3): too large".
        /// </summary>
        internal string FormatPolicyViolation(FileUploadPolicyViolation x)
        {
            return $"{x.PolicyName} ({x.PolicyId}): {x.Reason}";
        }

        /// <summary>
        /// Only CreatedCount fills {0}. Other counts on the payload are not used in this template.
        /// </summary>
        internal string FormatImportUsers(ImportUsersUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.CreatedCount);
        }

        internal string FormatAddEvent(AddEventUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Event?.Name);
        }

        /// <summary>
        /// Only Request is null-guarded. Current is read directly, so a payload with a Request
        /// needs a non-null Current.
        /// </summary>
        internal string FormatDirectoryOpenUid(DirectoryOpenUidUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Request.Current.Name);
        }

        /// <summary>
        /// Fills {0} with the project id and {1} with the table id of the link.
        /// </summary>
        internal string FormatProjectFlexibleTableLink(ProjectFlexibleTableLinkUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Link?.ProjectId, json?.Link?.TableId);
        }

        /// <summary>
        /// Category is read without ?., so a non-null payload needs a non-null Category.
        /// </summary>
        internal string FormatAdministrativeCategory(AdministrativeCategoryUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.Category.Name);
        }

        internal string FormatProhibitingPolicy(ProhibitingPolicyUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.PolicyName);
        }

        internal string FormatAssignCategory(AssignCategoryUserActionJson json, string template)
        {
            return string.Format(CultureInfo.InvariantCulture, template, json?.CategoryName);
        }
    }
}
