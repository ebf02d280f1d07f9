/*
 * Turns a stored user action record into a display view item. MapActionToView fills the shared
 * header, then picks a JSON payload class by action type and hands GetView a lambda that copies
 * that payload's fields onto the item and may add title entries. Titles go through AddToTitles,
 * which sends directory-typed names to LocalizeDirectoryName. That method resolves a name to a
 * DirectoryType, first through every culture's name table and then through fixed aliases, and
 * swaps in the target culture's name. Other helpers turn upload-block reason codes into localized
 * text, join entity names, and rewrite fixed trash phrases in free-text descriptions.
 */
using System.Threading.Channels;
using Newtonsoft.Json;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Consts;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;

public sealed partial class UserActionService : IUserActionService, IDisposable
{
    /// <summary>
    /// Builds the view in two stages. The header (date, user, type) is filled here, then the switch
    /// on data.Type chooses the payload class GetView reads and the fields the lambda copies.
    /// Several action types share one branch when their payloads have the same shape. A type with
    /// no case falls to default and comes back with only the header.
    /// </summary>
    private UserActionViewItem MapActionToView(UserActionData data, string culture)
    {
        // The header is set before any branch, so every returned view carries it, including the
        // default one. A stored UserId of 0 becomes null, so a record with UserId 0 shows no user
        // id, while UserId 15 passes through as 15.
        var view = new UserActionViewItem
        {
            Date = data.Date,
            UserName = data.Name,
            UserId = data.UserId != 0 ? data.UserId : null,
            Type = data.Type,
            TypeName = data.TypeName
        };

        // Every case returns directly and nothing runs after the switch. A new action type needs
        // its own case here with its payload class, or it takes the default and shows only the
        // header.
        switch (data.Type)
        {
            case UserActionType.FileAdd:
            case UserActionType.FolderAdd:
                // This lambda is not static because it passes culture to AddToTitles, and a static
                // lambda cannot capture a parameter. The single title is typed Directory when
                // UidFolderName equals the fixed GUID string compared below, and Document
                // otherwise. That choice also decides whether AddToTitles localizes the name.
                return GetView<AddDocumentUserActionJson>(data, view,
                    (json, item) =>
                    {
                        item.StorageId = json.StorageId;
                        item.Project = json.Project;
                        item.UidFolderName = json.UidFolderName;
                        // The URL comes from the path together with the folder uid, not from a
                        // document uid and project as in most other branches.
                        AddToTitles(json.Path, UserActionUrlBuilder.BuildForPath(json.Path, json.UidFolderName),
                            item, json.UidFolderName == "00000000-0000-0000-0000-000000000004"
                                ? EntityTypes.Directory
                                : EntityTypes.Document, culture);
                    }, culture);

            // Copies client, device and impersonation details only. No title entry is added for
            // this type.
            case UserActionType.ImpersonationLogin:
                return GetView<ImpersonationUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.IpAddress = json.IpAddress;
                        item.BrowserName = json.BrowserName;
                        item.BrowserVersion = json.BrowserVersion;
                        item.OsName = json.OsName;
                        item.DesktopAppName = json.DesktopAppName;
                        item.DesktopAppVersion = json.DesktopAppVersion;
                        item.RemoteAppName = json.RemoteAppName;
                        item.RemoteAppVersion = json.RemoteAppVersion;
                        item.DeviceKind = json.DeviceKind;
                        item.UserAgent = json.UserAgent;
                        item.ImpersonatedUserId = json.ImpersonatedUserId;
                        item.ImpersonatedUserName = json.ImpersonatedUserName;
                    }, culture);

            // These types carry no type-specific fields, so the base payload class is used with an
            // empty lambda that adds nothing to the header.
            case UserActionType.Logout:
            case UserActionType.ConfirmEmail:
            case UserActionType.ConfirmShareWorkplace:
            case UserActionType.ReConfirmShareWorkplace:
            case UserActionType.ModerationRequested:
            case UserActionType.ModerationManual:
            case UserActionType.ModerationSucceeded:
            case UserActionType.ModerationFailed:
            case UserActionType.ShareJoinAccepted:
            case UserActionType.ShareJoinRejected:
            case UserActionType.FileMetadataChanged:
            case UserActionType.UpdateDocument:
            case UserActionType.UpdateFolder:
            case UserActionType.UpdateProject:
            case UserActionType.RestoreDocumentFile:
            case UserActionType.TransferDocumentFile:
            case UserActionType.AddFolderComment:
                return GetView<UserActionJsonBase>(data, view, static (_, _) => { }, culture);

            // Uses its own payload class, but the lambda copies no fields from it.
            case UserActionType.FileUploadBlocked:
                return GetView<FileUploadBlockedUserActionJson>(data, view, static (_, _) => { }, culture);

            // Copies only the completion flag and the count of updated users.
            case UserActionType.ImportUsersFromLdap:
                return GetView<ImportUsersUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Completed = json.Completed;
                        item.UpdatedUsersCount = json.UpdatedUsersCount;
                    }, culture);

            // Deletes and moves add one title per entity, each typed Document and with no URL
            // (default for string? is null), even for folder deletes and moves, so these names are
            // never localized. For example, entities named "a.docx" and " " give one title,
            // because AddToTitles drops blank names. json.Entities is enumerated directly, so a
            // null list would throw here.
            case UserActionType.FileDelete:
            case UserActionType.FolderDelete:
            case UserActionType.FileMove:
            case UserActionType.FolderMove:
                return GetView<DeleteDocumentUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.DeferredKind = json.DeferredKind;
                        foreach (var entity in json.Entities)
                            AddToTitles(entity.Name, default, item, EntityTypes.Document);
                    }, culture);

            case UserActionType.CalendarDelete:
            case UserActionType.CalendarEventDelete:
                return GetView<DeleteCalendarUserActionJson>(data, view, static (_, _) => { }, culture);

            // Copies the favorite's presentation fields, including the Type value read from the
            // payload. No title is added.
            case UserActionType.FavoriteAdd:
            case UserActionType.FavoriteDelete:
            case UserActionType.GroupFavoriteAdd:
            case UserActionType.GroupFavoriteDelete:
                return GetView<AddDeleteFavoriteUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Title = json.Title;
                        item.Url = json.Url;
                        item.Type = json.Type;
                        item.IsCharted = json.IsCharted;
                        item.Charts = json.Charts;
                        item.IsRestricted = json.IsRestricted;
                        item.ObjectType = json.ObjectType;
                    }, culture);

            case UserActionType.FavoriteGet:
                return GetView<GetFavoriteUserActionJson>(data, view, static (_, _) => { }, culture);

            // Link creation copies the link type and both linked entities; no title is built from
            // them.
            case UserActionType.LinkAdd:
            case UserActionType.Document2FolderLink:
                return GetView<AddLinkUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.LinkType = json.LinkType;
                        item.FirstEntity = json.FirstEntity;
                        item.SecondEntity = json.SecondEntity;
                    }, culture);

            // Uses the same payload class and copies the same three fields as the branch above.
            case UserActionType.Document2DocumentLink:
                return GetView<AddLinkUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.LinkType = json.LinkType;
                        item.FirstEntity = json.FirstEntity;
                        item.SecondEntity = json.SecondEntity;
                    }, culture);

            // The title links to the document by uid and project. It is typed Document, so its
            // name is shown as stored.
            case UserActionType.FileDownload:
                return GetView<DownloadDocumentUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Revision = json.Revision;
                        item.Size = json.Size;
                        item.DownloadType = json.DownloadType;
                        item.StorageId = json.StorageId;
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid, json.Project), item, EntityTypes.Document);
                    }, culture);

            // Besides the title, only the upload parts are copied.
            case UserActionType.FileUpload:
                return GetView<UploadDocumentUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Parts = json.Parts;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid, json.Project), item, EntityTypes.Document);
                    }, culture);

            // Downloads by link record the link id and revision but add no title, unlike the plain
            // download branch.
            case UserActionType.FileDownloadByLink:
                return GetView<DownloadDocumentByLinkUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.LinkId = json.LinkId;
                        item.Revision = json.Revision;
                        item.ShareCategory = json.ShareCategory;
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                    }, culture);

            // Plain opens and viewer opens share this branch and record the file extension with
            // the title.
            case UserActionType.FileOpen:
            case UserActionType.FileOpenViewer:
                return GetView<DocumentOpenUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        item.ShareCategory = json.ShareCategory;
                        item.Extension = json.Extension;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid, json.Project), item, EntityTypes.Document);
                    }, culture);

            // Copies the same fields as the open branch, from the edit payload class.
            case UserActionType.FileOpenForEdit:
                return GetView<DocumentEditUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        item.Extension = json.Extension;
                        item.ShareCategory = json.ShareCategory;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid, json.Project), item, EntityTypes.Document);
                    }, culture);

            // The URL here is built from the uid alone, without a project, unlike most document
            // branches.
            case UserActionType.FileMetadataRecognitionRejected:
                return GetView<DocumentCollaborationUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                        item.Title = json.Title;
                        item.UseLlm = json.UseLlm;
                        item.UseLlmFromChange = json.UseLlmFromChange;
                        item.Error = json.Error;
                        item.CorrectedTitle = json.CorrectedTitle;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid), item, EntityTypes.Document);
                    }, culture);

            // Share-like actions add one title per shared entity. The entity type passed is
            // item.Type as it stands on the item at that point, not a fixed value, so whether a
            // name is localized as a directory depends on that value.
            case UserActionType.FileCopy:
            case UserActionType.FileCopyLink:
            case UserActionType.FileShare:
            case UserActionType.FolderShare:
            case UserActionType.FileShareInternal:
                return GetView<EntityShareUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.TargetUrl = json.TargetUrl;
                        item.Permissions = json.Permissions;
                        item.LifeTimeDays = json.LifeTimeDays;
                        item.IsCopyLink = json.IsCopyLink;
                        item.Message = json.Message;
                        item.ShareCategory = json.ShareCategory;
                        item.TargetNames = json.TargetNames;
                        item.ShareLinkType = json.ShareLinkType;
                        item.AllowDownload = json.AllowDownload;
                        item.ForceReShare = json.ForceReShare;
                        item.EntitiesAffected = json.EntitiesAffected;
                        foreach (var entity in json.Entities)
                            AddToTitles(entity.Name, default, item, item.Type);
                    }, culture);

            // Role changes and downgrades copy the share category and flags but skip the target
            // URL, permissions, lifetime, message and target names that the branch above copies.
            case UserActionType.FolderShareRoles:
            case UserActionType.FolderShareDowngrade:
                return GetView<EntityShareUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.ShareCategory = json.ShareCategory;
                        item.ShareLinkType = json.ShareLinkType;
                        item.AllowDownload = json.AllowDownload;
                        item.ForceReShare = json.ForceReShare;
                        item.EntitiesAffected = json.EntitiesAffected;
                        foreach (var entity in json.Entities)
                            AddToTitles(entity.Name, default, item, item.Type);
                    }, culture);

            // Deleted tasks and deleted events copy only the uid and type.
            case UserActionType.TaskDeleted:
            case UserActionType.DeleteEvent:
                return GetView<DeleteEventActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                        item.Type = json.Type;
                    }, culture);

            // Copies the listed directory and its path; no title is added.
            case UserActionType.GetFilesList:
                return GetView<GetDocumentsUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.CurrentDirectory = json.CurrentDirectory;
                        item.DirectoryPath = json.DirectoryPath;
                    }, culture);

            // Only the restored folder's uid is copied.
            case UserActionType.FolderRestore:
                return GetView<RestoreDirectoryUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                    }, culture);

            // The title uses SourceName and links by SourceUid alone. The destination folder
            // fields are copied but not turned into a title.
            case UserActionType.DocumentMove:
            case UserActionType.DocumentMoveToFolder:
                return GetView<MoveDocumentUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.SourceId = json.SourceId;
                        item.SourceUid = json.SourceUid;
                        item.SourceName = json.SourceName;
                        item.SourcePath = json.SourcePath;
                        item.GuId = json.GuId;
                        item.UidFolder = json.UidFolder;
                        item.FolderName = json.FolderName;
                        item.FolderPath = json.FolderPath;
                        item.OrganizationId = json.OrganizationId;
                        AddToTitles(json.SourceName, UserActionUrlBuilder.BuildForDocument(json.SourceUid), item, EntityTypes.Document);
                    }, culture);

            // Not static because culture is captured for AddToTitles. The folder name is localized
            // against that culture, so a recognized system folder shows under that culture's name.
            case UserActionType.FolderDownload:
                return GetView<DirectoryUserActionJson>(data, view,
                    (json, item) =>
                    {
                        item.DirectoryPath = json.DirectoryPath;
                        item.DownloadType = json.DownloadType;
                        item.TotalSize = json.TotalSize;
                        item.IsAllFiles = json.IsAllFiles;
                        item.Complex = json.Complex;
                        item.Library = json.Library;
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDirectory(json.Uid, json.Project), item, EntityTypes.Directory, culture);
                    }, culture);

            // Library file actions share DirectoryUserActionJson but copy only three of its fields
            // and add no title.
            case UserActionType.FileLibraryUpload:
            case UserActionType.FileLibraryUpdate:
            case UserActionType.FileLibraryDelete:
            case UserActionType.FileLibraryRestore:
                return GetView<DirectoryUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.DirectoryPath = json.DirectoryPath;
                        item.DownloadType = json.DownloadType;
                        item.Library = json.Library;
                    }, culture);

            // Copies indexing parts, revision and organization details, and adds a document title
            // linked by uid and project.
            case UserActionType.DocumentLexicalAnalysis:
                return GetView<DocumentUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.IndexParts = json.IndexParts;
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        item.Type = json.Type;
                        item.LectorTitle = json.LectorTitle;
                        item.OrganizationId = json.OrganizationId;
                        item.UidFolder = json.UidFolder;
                        item.Organization = json.Organization;
                        item.Revision = json.Revision;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid, json.Project), item, EntityTypes.Document);
                    }, culture);

            // Copies the reason, kind and method of deletion along with the deleted documents
            // count.
            case UserActionType.UserDelete:
            case UserActionType.UserForceDelete:
                return GetView<DeleteUserUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.DeleteReason = json.DeleteReason;
                        item.DeleteType = json.DeleteType;
                        item.DeletionMethod = json.DeletionMethod;
                        item.DocumentsDeleted = json.DocumentsDeleted;
                        item.LibVersion = json.LibVersion;
                    }, culture);

            // Blocks, inactivity blocks, deactivations and unblocks share one payload shape.
            case UserActionType.UserBlock:
            case UserActionType.UserBlockByInactivity:
            case UserActionType.UserDeactivation:
            case UserActionType.Unblock:
                return GetView<BlockUserUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.BlockReasonId = json.BlockReasonId;
                        item.BlockReason = json.BlockReason;
                        item.BlockPeriod = json.BlockPeriod;
                        item.DocumentsNotMoved = json.DocumentsNotMoved;
                    }, culture);

            // Only the target user of the migration is copied.
            case UserActionType.UserDataMigration:
                return GetView<MigrateUserDataUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.ToUser = json.ToUser;
                    }, culture);

            // Same shape as the folder download branch, but only path, download type, uid and
            // project are copied. The name is again localized against the captured culture.
            case UserActionType.FolderAddComment:
                return GetView<DirectoryUserActionJson>(data, view,
                    (json, item) =>
                    {
                        item.DirectoryPath = json.DirectoryPath;
                        item.DownloadType = json.DownloadType;
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDirectory(json.Uid, json.Project), item, EntityTypes.Directory, culture);
                    }, culture);

            // All deferred conversion outcomes copy the same conversion fields and add a document
            // title.
            case UserActionType.DocumentDeferredConversion:
            case UserActionType.DocumentDeferredConversionCompleteWrapped:
            case UserActionType.DocumentDeferredConversionCompleteWrappedNoMetadata:
            case UserActionType.DocumentDeferredConversionCompleteWrappedRestoreFolder:
            case UserActionType.DocumentDeferredConversionFailed:
                return GetView<DocumentUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        item.Revision = json.Revision;
                        item.Transform = json.Transform;
                        item.Extension = json.Extension;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid, json.Project), item, EntityTypes.Document);
                    }, culture);

            // Copies the same five fields and title as the metadata branch further down.
            case UserActionType.DocumentCategoryAuditStarted:
                return GetView<DocumentUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        item.Type = json.Type;
                        item.Organization = json.Organization;
                        item.OrganizationId = json.OrganizationId;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid, json.Project), item, EntityTypes.Document);
                    }, culture);

            // Folder opens use the directory payload but copy nothing from it.
            case UserActionType.DirectoryOpen:
                return GetView<DirectoryUserActionJson>(data, view, static (_, _) => { }, culture);

            // Folder metadata results, like folder opens, copy nothing beyond the header.
            case UserActionType.FolderMetadataExpanded:
            case UserActionType.FolderMetadataAnalysisCompleted:
                return GetView<DirectoryUserActionJson>(data, view, static (_, _) => { }, culture);

            // Document metadata and title recognition copy type and organization details with a
            // document title.
            case UserActionType.DocumentMetadataExpanded:
            case UserActionType.DocumentMetadataAnalysisCompleted:
            case UserActionType.DocumentTitleRecognition:
                return GetView<DocumentUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                        item.Project = json.Project;
                        item.Type = json.Type;
                        item.Organization = json.Organization;
                        item.OrganizationId = json.OrganizationId;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.Uid, json.Project), item, EntityTypes.Document);
                    }, culture);

            // Added events keep only the header.
            case UserActionType.AddEvent:
                return GetView<AddEventUserActionJson>(data, view, static (_, _) => { }, culture);

            // Copies the uid and storage id of the queued directory; no title is added.
            case UserActionType.QueueDirectoryOpen:
                return GetView<DirectoryOpenUidUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.Uid = json.Uid;
                        item.StorageId = json.StorageId;
                    }, culture);

            // The title text is json.Name, but its URL points to the document behind SecondUid.
            case UserActionType.ProjectFlexibleTableLinkAdd:
            case UserActionType.ProjectFlexibleTableLinkDelete:
            case UserActionType.ProjectFlexibleTableLinkUpdate:
                return GetView<ProjectFlexibleTableLinkUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.SecondUid = json.SecondUid;
                        item.SecondTitle = json.SecondTitle;
                        item.FirstGuid = json.FirstGuid;
                        item.FirstTitle = json.FirstTitle;
                        item.Type = json.Type;
                        AddToTitles(json.Name, UserActionUrlBuilder.BuildForDocument(json.SecondUid), item, EntityTypes.Document);
                    }, culture);

            // Copies the category's identity, type, color and description; no title is added.
            case UserActionType.AdministrativeCategoryTagAdd:
            case UserActionType.AdministrativeCategoryTagUpdate:
            case UserActionType.AdministrativeCategoryTagDelete:
                return GetView<AdministrativeCategoryUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.CategoryId = json.CategoryId;
                        item.CategoryName = json.CategoryName;
                        item.CategoryType = json.CategoryType;
                        item.Color = json.Color;
                        item.Description = json.Description;
                    }, culture);

            // Copies all policy fields, including its active and global flags.
            case UserActionType.ProhibitingPolicyAdd:
            case UserActionType.ProhibitingPolicyUpdate:
            case UserActionType.ProhibitingPolicyDelete:
                return GetView<ProhibitingPolicyUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.CategoryId = json.CategoryId;
                        item.CategoryName = json.CategoryName;
                        item.Description = json.Description;
                        item.FileType = json.FileType;
                        item.ProhibitingType = json.ProhibitingType;
                        item.PolicyProhibitingType = json.PolicyProhibitingType;
                        item.LocalizedReasonMessageId = json.LocalizedReasonMessageId;
                        item.IsActive = json.IsActive;
                        item.IsGlobal = json.IsGlobal;
                        item.PolicyType = json.PolicyType;
                    }, culture);

            // The title uses DocumentName and DocumentUid rather than Name and Uid fields.
            case UserActionType.CategoryAssignManual:
            case UserActionType.CategoryAssignLlm:
                return GetView<AssignCategoryUserActionJson>(data, view,
                    static (json, item) =>
                    {
                        item.DocumentUid = json.DocumentUid;
                        item.DocumentName = json.DocumentName;
                        item.CategoryId = json.CategoryId;
                        item.CategoryName = json.CategoryName;
                        item.CategoryColor = json.CategoryColor;
                        item.TimeLifeCategory = json.TimeLifeCategory;
                        item.Discriminator = json.Discriminator;
                        AddToTitles(json.DocumentName, UserActionUrlBuilder.BuildForDocument(json.DocumentUid), item, EntityTypes.Document);
                    }, culture);

            // Any type without a case returns the header-only view, and no payload is read.
            default:
                return view;
        }
    }

    /// <summary>
    /// Appends at most one entry to view.Titles. Only Directory-typed names go through
    /// LocalizeDirectoryName; document names keep their stored text. A name that is null, empty or
    /// whitespace adds nothing, which is how blank entity names are skipped in the loops above.
    /// culture defaults to null, and Document callers leave it out.
    /// </summary>
    private static void AddToTitles(string? name, string? url, UserActionViewItem view, Contracts.EntityTypes type, string? culture = null)
    {
        if (type == Contracts.EntityTypes.Directory)
        {
            // The caller passes the interface culture, and GetDirectoryNames picks its table.
            name = LocalizeDirectoryName(name, culture);
        }

        // Localization runs before this check. LocalizeDirectoryName returns blank names
        // unchanged, so they are still dropped here.
        if (!string.IsNullOrWhiteSpace(name))
        {
            // Url may be null, as in the entity loops that pass default.
            view.Titles.Add(new UserActionTitles
            {
                Title = name,
                Url = url,
                Type = type
            });
        }
    }

    /// <summary>
    /// Turns a stored upload-block reason code into display text. Each of the three known codes is
    /// looked up through _messageSettingsService with a message key, the culture, and a Russian and
    /// an English literal. Any other code, such as "QuotaExceeded", is returned as stored. Matching
    /// is exact and case-sensitive, so "filetypenotallowed" also comes back raw.
    /// </summary>
    private string GetFileUploadBlockedReason(string reason, string? culture)
    {
        return reason switch
        {
            "FileTypeNotAllowed" => _messageSettingsService.GetLocalized("UserActions.FileUploadBlocked.Reason.FileTypeNotAllowed", culture,
                "Тип файла запрещён политикой", "File type is not allowed by policy"),
            "MimeTypeMismatch" => _messageSettingsService.GetLocalized("UserActions.FileUploadBlocked.Reason.MimeTypeMismatch", culture,
                "Несоответствие MIME-типа", "MIME type mismatch"),
            "FileTypeUndetermined" => _messageSettingsService.GetLocalized("UserActions.FileUploadBlocked.Reason.FileTypeUndetermined", culture,
                "Не удалось определить тип файла", "File type could not be determined"),
            _ => reason
        };
    }

    /// <summary>
    /// Resolves a display name to a DirectoryType whatever culture it was written in. directoryType
    /// is None whenever false is returned. Blank names fail at once without any search.
    /// </summary>
    private static bool TryGetDirectoryTypeByName(string name, out DirectoryType directoryType)
    {
        directoryType = DirectoryType.None;

        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }

        // After trimming, a padded name such as " X " can match a table value "X".
        name = name.Trim();

        // Every culture's table is scanned, and the first value that matches with
        // OrdinalIgnoreCase wins. If two tables used the same text for different types, the
        // enumeration order of DirectoryNamesByCulture would decide the result.
        foreach (var cultureNames in DocumentsConsts.DirectoryNamesByCulture.Values)
        {
            foreach (var pair in cultureNames)
            {
                if (string.Equals(pair.Value, name, StringComparison.OrdinalIgnoreCase))
                {
                    directoryType = pair.Key;
                    return true;
                }
            }
        }

        // Names found in no table still get a chance through the fixed aliases.
        return TryGetDirectoryTypeByAlias(name, out directoryType);
    }

    /// <summary>
    /// Maps fixed English and Russian spellings to a DirectoryType. The input is trimmed and
    /// lowercased with invariant rules, so "  Recycle Bin" and "КОРЗИНА" both yield Trash. Case
    /// labels must stay lowercase, because the switch compares against the lowercased text.
    /// </summary>
    private static bool TryGetDirectoryTypeByAlias(string name, out DirectoryType directoryType)
    {
        directoryType = DirectoryType.None;

        switch (name.Trim().ToLowerInvariant())
        {
            case "trash":
            case "recycle bin":
            case "корзина":
                directoryType = DirectoryType.Trash;
                return true;
            case "global trash":
            case "global recycle bin":
            case "глобальная корзина":
                directoryType = DirectoryType.GlobalTrash;
                return true;
            case "my documents":
            case "мои документы":
                directoryType = DirectoryType.UserFolder;
                return true;
            case "общие":
            case "common":
                directoryType = DirectoryType.CommonFolder;
                return true;
            case "rooms":
            case "комнаты":
                directoryType = DirectoryType.ProjectFolder;
                return true;
            // Map by the label text, not by similar enum names: "shared access" yields Common,
            // while "available to me" yields SharedAccess.
            case "shared-access":
            case "shared access":
            case "совместный доступ":
                directoryType = DirectoryType.Common;
                return true;
            case "доступно для меня":
            case "available to me":
                directoryType = DirectoryType.SharedAccess;
                return true;
            case "recent":
            case "последние документы":
                directoryType = DirectoryType.Recent;
                return true;
            case "file depot":
            case "хранилище":
                directoryType = DirectoryType.FileDepot;
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the target culture's name for a recognized system folder, and the input unchanged
    /// otherwise. For example, a name that TryGetDirectoryTypeByName resolves to Trash comes back
    /// as whatever GetDirectoryNames(culture) holds for Trash. A name that resolves to no type
    /// keeps its original text, and so does a type that the culture's table lacks.
    /// </summary>
    private static string? LocalizeDirectoryName(string? name, string? culture)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        // The culture's table is fetched before the name is checked, even when the name turns out
        // to be an ordinary folder.
        var localized = DocumentsConsts.GetDirectoryNames(culture);
        if (!TryGetDirectoryTypeByName(name, out var directoryType) || !localized.TryGetValue(directoryType, out var localizedName))
        {
            return name;
        }

        return localizedName;
    }

    /// <summary>
    /// Joins entity names with a bare comma and no spaces, so "a" and "b" give "a,b". A null list
    /// gives an empty string, and so does an empty list. Only FileShareInternal and
    /// FolderShareDowngrade localize the names as folder names; other types keep the stored names.
    /// A null name becomes an empty segment, because string.Join writes null as empty.
    /// </summary>
    private static string JoinEntityNames(List<UserActionEntity>? entities, UserActionType type, string culture)
    {
        if (entities == null)
        {
            return string.Empty;
        }

        // The flag is computed once, outside the per-entity lambda.
        var isDirectory = type is UserActionType.FileShareInternal or UserActionType.FolderShareDowngrade;
        return string.Join(",", entities.Select(x => isDirectory ? LocalizeDirectoryName(x.Name, culture) : x.Name));
    }

    /// <summary>
    /// Rewrites fixed English trash phrases in a free-text description using names from
    /// DocumentsConsts.EnDirectoryNames. Blank descriptions are returned untouched, and so is any
    /// description when the culture counts as default by IsDefaultCulture.
    /// </summary>
    private static string? LocalizeLegacyFolderTerms(string? description, string? culture)
    {
        if (string.IsNullOrWhiteSpace(description))
        {
            return description;
        }

        if (culture.IsDefaultCulture())
        {
            return description;
        }

        // Each name falls back to a literal when EnDirectoryNames has no entry for that type. The
        // value held in russian is read from the Trash entry of that same table.
        var english = DocumentsConsts.EnDirectoryNames.GetValueOrDefault(DirectoryType.GlobalTrash) ?? "Global recycle bin";
        var russian = DocumentsConsts.EnDirectoryNames.GetValueOrDefault(DirectoryType.Trash) ?? "Recycle bin";

        // Each replacement is case-insensitive and hits every occurrence, and "Global Trash" is
        // handled first. The other two only match with " the " or " from " directly before
        // "Trash". So "Emptied the Trash" becomes "Emptied the " plus the trash name, while "Moved
        // to Trash" and a description that starts with "Trash" are left as they are.
        description = description.Replace("Global Trash", english, StringComparison.OrdinalIgnoreCase);
        description = description.Replace(" the Trash", " the " + russian, StringComparison.OrdinalIgnoreCase);
        description = description.Replace(" from Trash", " from " + russian, StringComparison.OrdinalIgnoreCase);
        return description;
    }
}
