/*
 * Turns stored user-action records into two shapes: display rows whose titles link to the objects
 * involved, and export rows that carry one object id and one page link. Both public methods read
 * the same records from the user-actions data service and resolve each record's culture. Each maps
 * the stored activity number to ActivityTypes, falling back to Unknown, and parses the record's
 * serialized parameter once as a JsonDocument. Per activity, the document is deserialized into the
 * matching payload type. The view path fills titles through AddToTitles and drops records it has
 * no case for. The export path keeps every record and overwrites ObjectId and Page through
 * ConvertTo overloads chosen by payload type, with base URLs from the shared message settings
 * service.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Internationalization;
using Storage.Server.Common.JsonConverters;
using Storage.Server.Common.Reflection;
using Storage.Server.Common.Utils;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Administrative.Categories;
using Storage.Server.Contracts.Administrative.Categories.Email;
using Storage.Server.Contracts.Administrative.Categories.MultipleCategories;
using Storage.Server.Contracts.Administrative.Groups.V2;
using Storage.Server.Contracts.Administrative.Policies;
using Storage.Server.Contracts.Administrative.Roles;
using Storage.Server.Contracts.Administrative.Users;
using Storage.Server.Contracts.Crm;
using Storage.Server.Contracts.Crm.Entity;
using Storage.Server.Contracts.Crypto.Archives;
using Storage.Server.Contracts.Documents;
using Storage.Server.Contracts.Email;
using Storage.Server.Contracts.Exceptions;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Filters;
using Storage.Server.Contracts.Global;
using Storage.Server.Contracts.Global.DynamicLists;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Licence;
using Storage.Server.Contracts.Messages.Email;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.Projects.FlexibleTables;
using Storage.Server.Contracts.Projects.FlexibleTables.Links;
using Storage.Server.Contracts.Projects.FlexibleTables.Notes;
using Storage.Server.Contracts.Proxy;
using Storage.Server.Contracts.RecordAccessStatistics;
using Storage.Server.Contracts.Rules;
using Storage.Server.Contracts.Rules.ItemCollections;
using Storage.Server.Contracts.Rules.Reactions;
using Storage.Server.Contracts.Rusprofile.v2.Reliability;
using Storage.Server.Contracts.Search;
using Storage.Server.Contracts.Settings;
using Storage.Server.Contracts.Settings.Site;
using Storage.Server.Contracts.UsageStatistics;
using Storage.Server.Contracts.UserImport;
using Storage.Server.Contracts.Users;
using Storage.Server.Dal.Administrative.Categories;
using Storage.Server.Dal.Administrative.Groups;
using Storage.Server.Dal.Administrative.Policies;
using Storage.Server.Dal.Administrative.Roles;
using Storage.Server.Dal.Administrative.UserImport;
using Storage.Server.Dal.Captcha;
using Storage.Server.Dal.Documents;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Global;
using Storage.Server.Dal.Indexer.Documents;
using Storage.Server.Dal.Messages.Email;
using Storage.Server.Dal.Rules;
using Storage.Server.Dal.Rusprofile.v2;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Administrative.Groups.V2;
using Storage.Server.Services.Administrative.Policies;
using Storage.Server.Services.Administrative.Users;
using Storage.Server.Services.Calendar;
using Storage.Server.Services.Categories;
using Storage.Server.Services.Censorship;
using Storage.Server.Services.Crm;
using Storage.Server.Services.Cryptography;
using Storage.Server.Services.DataBase;
using Storage.Server.Services.Documents;
using Storage.Server.Services.DocsIndexerAPI;
using Storage.Server.Services.DocsIndexerAPI.IndexExports;
using Storage.Server.Services.Dynamics;
using Storage.Server.Services.Encryption;
using Storage.Server.Services.EqualParts;
using Storage.Server.Services.Export;
using Storage.Server.Services.Files;
using Storage.Server.Services.Global;
using Storage.Server.Services.Jobs;
using Storage.Server.Services.MessageTemplates;
using Storage.Server.Services.Messages.Email;
using Storage.Server.Services.PhoneNumbers;
using Storage.Server.Services.Projects.FlexibleTables.Links;
using Storage.Server.Services.Projects.FlexibleTables.Notes;
using Storage.Server.Services.Projects.FlexibleTables.Templates;
using Storage.Server.Services.Projects.NetworkStoredObjects;
using Storage.Server.Services.Projects.Reports;
using Storage.Server.Services.Projects.ResponsibleUsers;
using Storage.Server.Services.Projects.Templates;
using Storage.Server.Services.Projects.Templates.Access;
using Storage.Server.Services.Rules.TriggerCollectors;
using Storage.Server.Services.Rusprofile.v2;
using Storage.Server.Services.Search;
using Storage.Server.Services.Settings;
using Storage.Server.Services.SiteSettings;
using Storage.Server.Services.Users;
using Storage.Server.Services.UsersActivity;
using UserActionServices = Storage.Server.Services.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents.MonitoringExports;
using Storage.Server.Services.PerformanceChecker;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Projects.Directories;
using Storage.Server.Services.SqlRequest;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Filters;
using Storage.Server.Services.UserSettings;
using static Storage.Server.Services.Impl.UserActions.UserActionJsonConverter;
using Storage.Server.Contracts.UserActions;
using UserActionsConverters = Storage.Server.Services.UserActions.Entities.Converters;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Contracts.UserSettings;

namespace Storage.Server.Services.Impl.UserActions
{
    public sealed partial class UserActionService : IUserActionService, IDisposable
    {
        /// <summary>
        /// Builds one view item per stored record whose activity type has a case in the switch
        /// below; records of any other type, including Unknown, are left out of the result. The
        /// method does no filtering of its own beyond that, so the rows come back in the order the
        /// data service returned them, minus the dropped ones.
        /// </summary>
        public async Task<List<UserActionViewItem>> GetUserActionsAsync(UserActionContext context)
        {
            // Starts empty and only grows, so a context that matches no records, or matches only
            // records of unhandled types, yields an empty list rather than null.
            var result = new List<UserActionViewItem>();

            // The context is passed through unchanged; the same call feeds the export method, so
            // both outputs are built from the same set of records for a given context.
            var actions = await _userActionsDataService.GetUserActionsAsync(context);
            foreach (var data in actions)
            {
                // The culture is resolved per record, so one result list can mix rows rendered for
                // different languages; it falls back to the invariant culture's name when the
                // stored value doesn't parse.
                string culture = CultureInfo.InvariantCulture.Name;
                // The record's stored culture text must parse as a Language value; only then is it
                // replaced by the culture name Translations maps that language to, which the
                // directory titles and the anonymous user label below use.
                if (EnumServices.TryParse(data.Culture, out Language lang))
                {
                    culture = Translations.GetCultureName(lang);
                }

                // ItemId takes the record's object id, or zero when the record has none; it is
                // read again after the switch to decide whether confirmations apply.
                var view = new UserActionViewItem
                {
                    ItemId = data.ObjectId ?? 0,
                };

                // The stored number is cast to ActivityTypes only when it is a defined member; any
                // other number becomes Unknown, which falls into the default branch and drops the
                // record.
                var activityType =
                    Enum.IsDefined(typeof(ActivityTypes), (int?)data.ActivityType) ? (ActivityTypes)data.ActivityType
                    : ActivityTypes.Unknown;
                // The parameter is parsed once and then deserialized into one or more payload
                // types from the same document, the case's type and the confirmation type. The
                // using declaration disposes it at the end of each loop pass, so it must not be
                // read after the iteration ends.
                using var json = JsonDocument.Parse(data.SerializedParameter);
                // Each case appends titles to the view in a fixed order. AddToTitles receives the
                // display text, a URL built from ids in the payload, the view, and an entity type;
                // directory titles and entity-typed titles also receive the record's culture.
                switch (activityType)
                {
                    // The document link comes from the record's own object id, not from the
                    // payload; only the name is read from the JSON.
                    case ActivityTypes.AddDocument:
                        // Unlike the other cases, the payload's Name is read directly from the
                        // deserialized object without a null-conditional.
                        AddToTitles(
                            json.Deserialize<AddDocumentUserActionJson>().Name,
                            UserActionsHelper.GetDocumentUrl(_messageSettingsService, data.ObjectId),
                            view,
                            EntityTypes.Documents
                        );

                        break;

                    // Produces two titles in order: the uploaded document, then the directory it
                    // landed in.
                    case ActivityTypes.UploadDocument:
                        var uploadDocumentJson = json.Deserialize<UploadDocumentUserActionJson>();

                        AddToTitles(
                            uploadDocumentJson?.Document?.Name,
                            UserActionsHelper.GetDocumentUrl(_messageSettingsService, uploadDocumentJson?.Document?.Id),
                            view,
                            EntityTypes.Documents
                        );
                        // The folder link is built from the document's DirectoryId, while the
                        // shown text is the payload's separate DirectoryName field.
                        AddToTitles(
                            uploadDocumentJson?.DirectoryName,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                uploadDocumentJson?.Document?.DirectoryId
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );

                        break;

                    // The title text is the payload's top-level Name, while the link uses the
                    // nested Document's id; the two fields are read independently.
                    case ActivityTypes.DownloadDocument:
                        var downloadDocumentJson = json.Deserialize<DownloadDocumentUserActionJson>();

                        AddToTitles(
                            downloadDocumentJson?.Name,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                downloadDocumentJson?.Document?.Id
                            ),
                            view,
                            EntityTypes.Documents
                        );

                        break;

                    // Downloads by link point at the shared link's URL through GetLinkUrl rather
                    // than at the document page, while the text is still the document's name.
                    case ActivityTypes.DownloadDocumentByLink:
                        var downloadDocumentByLinkJson = json.Deserialize<DownloadDocumentByLinkUserActionJson>();

                        AddToTitles(
                            downloadDocumentByLinkJson?.Document?.Name,
                            UserActionsHelper.GetLinkUrl(_messageSettingsService, downloadDocumentByLinkJson?.Link),
                            view,
                            EntityTypes.Documents
                        );

                        break;

                    // Prefers the nested document's name and falls back to the flat DocumentName
                    // field when the nested object or its name is missing; the link is built from
                    // the payload's Link.
                    case ActivityTypes.DocumentOpen:
                        var openDocumentJson = json.Deserialize<DocumentOpenUserActionJson>();
                        AddToTitles(
                            openDocumentJson?.Document?.Name ?? openDocumentJson?.DocumentName,
                            UserActionsHelper.GetLinkUrl(_messageSettingsService, openDocumentJson?.Link),
                            view,
                            EntityTypes.Documents
                        );

                        // Only an explicit true replaces the user name. A null payload or a false
                        // flag keeps whatever user name the view has.
                        if (openDocumentJson?.IsAnonymous == true)
                        {
                            // The anonymous label is localized with the record's resolved culture,
                            // so an unparsable stored culture gets the invariant-culture text.
                            view.UserName = DocumentMonitoringTexts.Anonymous(culture);
                        }

                        break;

                    // Shape mirrors the open case, but the title and link come from the flat
                    // DocumentName and DocumentId fields, and the link goes to the document page.
                    case ActivityTypes.DocumentEdit:
                        var documentEditJson = json.Deserialize<DocumentEditUserActionJson>();
                        AddToTitles(
                            documentEditJson?.DocumentName,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                documentEditJson?.DocumentId
                            ),
                            view,
                            EntityTypes.Documents
                        );

                        // As with opening, the user name becomes the localized anonymous label
                        // only when the flag is exactly true.
                        if (documentEditJson?.IsAnonymous == true)
                        {
                            view.UserName = DocumentMonitoringTexts.Anonymous(culture);
                        }

                        break;

                    // A collaboration row also records its time span and lists every participant
                    // in the user name field.
                    case ActivityTypes.DocumentCollaboration:
                        var documentCollaborationJson = json.Deserialize<DocumentCollaborationUserActionJson>();

                        AddToTitles(
                            documentCollaborationJson?.DocumentName,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                documentCollaborationJson?.DocumentId
                            ),
                            view,
                            EntityTypes.Documents
                        );

                        // Both period bounds are copied as-is and stay null when the payload or
                        // its values are missing.
                        view.PeriodStart = documentCollaborationJson?.PeriodStart;
                        view.PeriodEnd = documentCollaborationJson?.PeriodEnd;

                        // Participant names are joined with a comma and a space; a null payload or
                        // null participant list joins an empty sequence. For example, participants
                        // named "first" and "second" give "first, second".
                        var userNamesJoined = string.Join(
                            ", ",
                            documentCollaborationJson?.Participants?.Select(x => x.UserName) ?? Array.Empty<string>()
                        );

                        // A blank join result keeps the existing user name, so a collaboration
                        // with no named participants is not shown with an empty name.
                        if (!string.IsNullOrWhiteSpace(userNamesJoined))
                        {
                            view.UserName = userNamesJoined;
                        }

                        break;

                    // Titles come in three groups, always in this order: the shared entities, then
                    // the users, then the roles.
                    case ActivityTypes.EntityShare:
                        var entityShareJson = json.Deserialize<EntityShareUserActionJson>();
                        // Entity links and types use the record's own EntityType, so the same case
                        // can describe documents, folders or other entities depending on what the
                        // record stored.
                        foreach (var entity in entityShareJson.Entities)
                        {
                            AddToTitles(
                                entity.Name,
                                UserActionsHelper.GetEntityUrl(
                                    _messageSettingsService,
                                    data.EntityType,
                                    entity.Id
                                ),
                                view,
                                data.EntityType,
                                culture
                            );
                        }

                        // FastAny guards the user loop, and the loop also falls back to an empty
                        // list, so a payload with no users adds no user titles.
                        if (entityShareJson.Users.FastAny())
                        {
                            foreach (var user in entityShareJson.Users ?? new List<UserActionEntity>())
                            {
                                AddToTitles(
                                    user.Name,
                                    UserActionsHelper.GetProfileUrl(_messageSettingsService, user.Id),
                                    view,
                                    EntityTypes.Users
                                );
                            }
                        }

                        // Roles link through the role URL builder and are tagged with the Roles
                        // entity type.
                        if (entityShareJson.Roles.FastAny())
                        {
                            foreach (var role in entityShareJson.Roles ?? new List<UserActionEntity>())
                            {
                                AddToTitles(
                                    role.Name,
                                    UserActionsHelper.GetRoleUrl(_messageSettingsService, role.Id),
                                    view,
                                    EntityTypes.Roles
                                );
                            }
                        }

                        break;

                    // Deleting a share reads the same payload type as creating one and renders it
                    // identically, so the two rows differ only in their activity type.
                    case ActivityTypes.DeleteShare:
                        var deleteEntityShareJson = json.Deserialize<EntityShareUserActionJson>();
                        foreach (var entity in deleteEntityShareJson.Entities)
                        {
                            AddToTitles(
                                entity.Name,
                                UserActionsHelper.GetEntityUrl(
                                    _messageSettingsService,
                                    data.EntityType,
                                    entity.Id
                                ),
                                view,
                                data.EntityType,
                                culture
                            );
                        }

                        if (deleteEntityShareJson.Users.FastAny())
                        {
                            foreach (var user in deleteEntityShareJson?.Users ?? new List<UserActionEntity>())
                            {
                                AddToTitles(
                                    user.Name,
                                    UserActionsHelper.GetProfileUrl(_messageSettingsService, user.Id),
                                    view,
                                    EntityTypes.Users
                                );
                            }
                        }

                        if (deleteEntityShareJson.Roles.FastAny())
                        {
                            foreach (var role in deleteEntityShareJson?.Roles ?? new List<UserActionEntity>())
                            {
                                AddToTitles(
                                    role.Name,
                                    UserActionsHelper.GetRoleUrl(_messageSettingsService, role.Id),
                                    view,
                                    EntityTypes.Roles
                                );
                            }
                        }

                        break;

                    // The deleted event no longer has its own page, so the title links to the
                    // calendar URL from settings instead.
                    case ActivityTypes.DeleteEvent:
                        var deleteEventJson = json.Deserialize<DeleteEventActionJson>();
                        // When the CalendarUrl setting is absent, GetDefault returns the empty
                        // string given here, and the title gets no target.
                        AddToTitles(
                            deleteEventJson?.Event?.Details?.Name,
                            _messageSettingsService.GetDefault(MessageKeys.CalendarUrl, ""),
                            view,
                            EntityTypes.Event
                        );

                        break;

                    // Listing documents is shown by the directory that was listed, linked through
                    // the folder URL builder.
                    case ActivityTypes.GetDocuments:
                        var getDocumentsJson = json.Deserialize<GetDocumentsUserActionJson>();
                        AddToTitles(
                            getDocumentsJson?.Directory?.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                getDocumentsJson?.Directory?.Id
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );

                        break;

                    // Produces two directory titles: the restored directory, then the directory it
                    // was restored into.
                    case ActivityTypes.RestoreDirectory:
                        var restoreDirectoryJson = json.Deserialize<RestoreDirectoryUserActionJson>();
                        AddToTitles(
                            restoreDirectoryJson?.Directory?.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                restoreDirectoryJson?.Directory?.Id
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );
                        // The second title's link comes from the ToDirectory object, independent
                        // of the first, so either may be missing on its own.
                        AddToTitles(
                            restoreDirectoryJson?.ToDirectory?.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                restoreDirectoryJson?.ToDirectory?.Id
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );


                        break;

                    // Produces three titles: the moved document, then the old folder, then the new
                    // folder.
                    case ActivityTypes.MoveDocument:
                        var moveDocumentJson = json.Deserialize<MoveDocumentUserActionJson>();
                        // The document's text is its name at the time of the move,
                        // OriginDocumentName, while its link uses the current document id.
                        AddToTitles(
                            moveDocumentJson?.OriginDocumentName,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                moveDocumentJson?.Document?.Id
                            ),
                            view,
                            EntityTypes.Documents
                        );
                        // The old directory is linked through the folder builder with the record's
                        // culture, the same way as the new directory below.
                        AddToTitles(
                            moveDocumentJson?.OldDirectory?.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                moveDocumentJson?.OldDirectory?.Id
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );
                        AddToTitles(
                            moveDocumentJson?.NewDirectory?.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                moveDocumentJson?.NewDirectory?.Id
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );

                        break;

                    // The copied directory's title is built with the document URL builder and the
                    // Documents entity type, from the payload's DirectoryId.
                    case ActivityTypes.CopyDirectory:
                        var copyDirectoryJson = json.Deserialize<DirectoryUserActionJson>();
                        AddToTitles(
                            copyDirectoryJson?.Name,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                copyDirectoryJson?.DirectoryId
                            ),
                            view,
                            EntityTypes.Documents
                        );
                        // The parent title is added only when ParentId is set, so copies with no
                        // recorded parent produce one title fewer.
                        if (copyDirectoryJson?.ParentId != null)
                        {
                            AddToTitles(
                                copyDirectoryJson?.ParentName,
                                UserActionsHelper.GetFolderUrl(_messageSettingsService, copyDirectoryJson?.ParentId),
                                view,
                                EntityTypes.Directory,
                                culture
                            );
                        }

                        // The destination is likewise added only when ToDirectoryId is set; its
                        // text is ToDirectoryName.
                        if (copyDirectoryJson?.ToDirectoryId != null)
                        {
                            AddToTitles(
                                copyDirectoryJson?.ToDirectoryName,
                                UserActionsHelper.GetFolderUrl(
                                    _messageSettingsService,
                                    copyDirectoryJson?.ToDirectoryId
                                ),
                                view,
                                EntityTypes.Directory,
                                culture
                            );
                        }

                        break;

                    // Supports two payload layouts: a nested Directory object, or flat Name and
                    // DirectoryId fields.
                    case ActivityTypes.DeleteDirectory:
                        var deleteDirectoryJson = json.Deserialize<DeleteDirectoryUserActionJson>();
                        // Name and id each fall back from the nested Directory to the flat fields
                        // independently, so a payload with a nested object lacking a name still
                        // shows the flat Name.
                        AddToTitles(
                            deleteDirectoryJson?.Directory?.Name ?? deleteDirectoryJson?.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                deleteDirectoryJson?.Directory?.Id ?? deleteDirectoryJson.DirectoryId
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );

                        // The parent folder title is added only when its name has visible
                        // characters, even if ParentId is set.
                        if (!string.IsNullOrWhiteSpace(deleteDirectoryJson?.ParentName))
                        {
                            AddToTitles(
                                deleteDirectoryJson?.ParentName,
                                UserActionsHelper.GetFolderUrl(
                                    _messageSettingsService,
                                    deleteDirectoryJson.ParentId
                                ),
                                view,
                                EntityTypes.Directory,
                                culture
                            );
                        }

                        // When a new name is present, it is added as a second title with the
                        // same link as the first.
                        if (!string.IsNullOrWhiteSpace(deleteDirectoryJson?.NewName))
                        {
                            AddToTitles(
                                deleteDirectoryJson?.NewName,
                                UserActionsHelper.GetFolderUrl(
                                    _messageSettingsService,
                                    deleteDirectoryJson?.Directory?.Id ?? deleteDirectoryJson.DirectoryId
                                ),
                                view,
                                EntityTypes.Directory,
                                culture
                            );
                        }

                        break;

                    // Only a non-blank NewName produces a title; otherwise the row is still
                    // returned but with no titles from this case.
                    case ActivityTypes.DeleteDocument:
                        var deleteDocumentJson = json.Deserialize<DocumentUserActionJson>();
                        // The title is linked as a document through the document builder but
                        // tagged with the Directory entity type and the record's culture.
                        if (!string.IsNullOrWhiteSpace(deleteDocumentJson?.NewName))
                        {
                            AddToTitles(
                                deleteDocumentJson?.NewName,
                                UserActionsHelper.GetDocumentUrl(
                                    _messageSettingsService,
                                    deleteDocumentJson?.Document.Id
                                ),
                                view,
                                EntityTypes.Directory,
                                culture
                            );
                        }

                        break;

                    // Produces two user titles, source user then target user, each linked to its
                    // profile page.
                    case ActivityTypes.DeleteUser:
                        var deleteUserJson = json.Deserialize<DeleteUserUserActionJson>();
                        AddToTitles(
                            deleteUserJson?.FromUser?.Name,
                            UserActionsHelper.GetProfileUrl(
                                _messageSettingsService,
                                deleteUserJson?.FromUser?.Id
                            ),
                            view,
                            EntityTypes.Users
                        );
                        // The target user's title is built independently of the source, so a
                        // missing ToUser affects only this title.
                        AddToTitles(
                            deleteUserJson?.ToUser?.Name,
                            UserActionsHelper.GetProfileUrl(
                                _messageSettingsService,
                                deleteUserJson?.ToUser?.Id
                            ),
                            view,
                            EntityTypes.Users
                        );

                        break;

                    // Blocking uses the same source-then-target layout as deleting a user, with
                    // its own payload type.
                    case ActivityTypes.BlockUser:
                        var blockUserJson = json.Deserialize<BlockUserUserActionJson>();
                        AddToTitles(
                            blockUserJson?.FromUser?.Name,
                            UserActionsHelper.GetProfileUrl(
                                _messageSettingsService,
                                blockUserJson?.FromUser?.Id
                            ),
                            view,
                            EntityTypes.Users
                        );
                        AddToTitles(
                            blockUserJson?.ToUser?.Name,
                            UserActionsHelper.GetProfileUrl(
                                _messageSettingsService,
                                blockUserJson?.ToUser?.Id
                            ),
                            view,
                            EntityTypes.Users
                        );

                        break;

                    // Data migration is shown as a pair of user titles: the user the data moved
                    // from, then the user it moved to.
                    case ActivityTypes.MigrateUserData:
                        var migrateUserDataJson = json.Deserialize<MigrateUserDataUserActionJson>();
                        AddToTitles(
                            migrateUserDataJson?.FromUser?.Name,
                            UserActionsHelper.GetProfileUrl(
                                _messageSettingsService,
                                migrateUserDataJson?.FromUser?.Id
                            ),
                            view,
                            EntityTypes.Users
                        );
                        AddToTitles(
                            migrateUserDataJson?.ToUser?.Name,
                            UserActionsHelper.GetProfileUrl(
                                _messageSettingsService,
                                migrateUserDataJson?.ToUser?.Id
                            ),
                            view,
                            EntityTypes.Users
                        );

                        break;

                    // Produces two directory titles: the moved directory, then the parent it was
                    // moved under.
                    case ActivityTypes.MoveDirectory:
                        var moveDirectoryJson = json.Deserialize<DirectoryUserActionJson>();
                        AddToTitles(
                            moveDirectoryJson?.Name,
                            UserActionsHelper.GetFolderUrl(_messageSettingsService, moveDirectoryJson?.DirectoryId),
                            view,
                            EntityTypes.Directory,
                            culture
                        );
                        // The second title uses ParentName and ParentId from the same payload type
                        // as copying, not separate target fields.
                        AddToTitles(
                            moveDirectoryJson?.ParentName,
                            UserActionsHelper.GetFolderUrl(_messageSettingsService, moveDirectoryJson?.ParentId),
                            view,
                            EntityTypes.Directory,
                            culture
                        );

                        break;

                    // Only the document is shown; the added editor is not among the titles.
                    case ActivityTypes.AddDocumentEditor:
                        var addDocumentEditorJson = json.Deserialize<DocumentUserActionJson>();
                        AddToTitles(
                            addDocumentEditorJson?.Document?.Name,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                addDocumentEditorJson?.Document?.Id
                            ),
                            view,
                            EntityTypes.Documents
                        );

                        break;

                    // Produces the old name with the original id, the new name with the new
                    // document id, then optionally the target directory.
                    case ActivityTypes.RenameDocument:
                        var renameDocumentJson = json.Deserialize<RenameDocumentUserActionJson>();
                        // The first title shows the document's name as stored in the nested
                        // Document object.
                        AddToTitles(
                            renameDocumentJson?.Document?.Name,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                renameDocumentJson?.Document?.Id
                            ),
                            view,
                            EntityTypes.Documents
                        );
                        // The new-name title links to NewDocumentId, which can differ from the
                        // original document's id.
                        AddToTitles(
                            renameDocumentJson?.NewName,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                renameDocumentJson?.NewDocumentId
                            ),
                            view,
                            EntityTypes.Documents
                        );
                        // The target directory is shown only when it has an id, and its link is
                        // built with the folder url builder.
                        if (renameDocumentJson?.ToDirectoryId != null)
                        {
                            AddToTitles(
                                renameDocumentJson?.ToDirectoryName,
                                UserActionsHelper.GetFolderUrl(
                                    _messageSettingsService,
                                    renameDocumentJson?.ToDirectoryId
                                ),
                                view,
                                EntityTypes.Directory,
                                culture
                            );
                        }

                        break;

                    // Restoring from an archive shows the restored directory and the directory it
                    // was restored into.
                    case ActivityTypes.RestoreFromArchive:
                        var sourceCopyDirectoryJson = json.Deserialize<DirectoryUserActionJson>();
                        AddToTitles(
                            sourceCopyDirectoryJson?.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                sourceCopyDirectoryJson?.DirectoryId
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );
                        // The destination title reads ToDirectoryName and ToDirectoryId from the
                        // same directory payload type that copying uses.
                        AddToTitles(
                            sourceCopyDirectoryJson?.ToDirectoryName,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                sourceCopyDirectoryJson?.ToDirectoryId
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );

                        break;

                    // Shows the archived directory, the archive itself, and the target directory
                    // when its name is present.
                    case ActivityTypes.MoveToArchive:
                        var argetCopyDirectoryJson = json.Deserialize<DirectoryUserActionJson>();
                        AddToTitles(
                            argetCopyDirectoryJson?.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                argetCopyDirectoryJson?.DirectoryId
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );
                        // The archive is shown as a document: its id goes through the document URL
                        // builder and it is tagged Documents.
                        AddToTitles(
                            argetCopyDirectoryJson?.ArchiveName,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                argetCopyDirectoryJson?.ArchiveId
                            ),
                            view,
                            EntityTypes.Documents
                        );
                        // The target directory title requires a non-blank name; its id alone is
                        // not enough.
                        if (!string.IsNullOrWhiteSpace(argetCopyDirectoryJson?.ToDirectoryName))
                        {
                            AddToTitles(
                                argetCopyDirectoryJson?.ToDirectoryName,
                                UserActionsHelper.GetFolderUrl(
                                    _messageSettingsService,
                                    argetCopyDirectoryJson?.ToDirectoryId
                                ),
                                view,
                                EntityTypes.Directory,
                                culture
                            );
                        }

                        break;

                    // The archived document gets a document link but is tagged with the Directory
                    // entity type and the record's culture.
                    case ActivityTypes.MoveToArchiveDoc:
                        var sourceCopyDocumentJson = json.Deserialize<DocumentUserActionJson>();
                        AddToTitles(
                            sourceCopyDocumentJson?.Document?.Name,
                            UserActionsHelper.GetDocumentUrl(
                                _messageSettingsService,
                                sourceCopyDocumentJson?.Document?.Id
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );

                        // The archive title is added only when ArchiveName is non-blank, and it is
                        // linked as a document.
                        if (!string.IsNullOrWhiteSpace(sourceCopyDocumentJson?.ArchiveName))
                        {
                            AddToTitles(
                                sourceCopyDocumentJson?.ArchiveName,
                                UserActionsHelper.GetDocumentUrl(
                                    _messageSettingsService,
                                    sourceCopyDocumentJson?.ArchiveId
                                ),
                                view,
                                EntityTypes.Documents
                            );
                        }

                        // As in the directory case, the target directory appears only with a
                        // non-blank name.
                        if (!string.IsNullOrWhiteSpace(sourceCopyDocumentJson?.ToDirectoryName))
                        {
                            AddToTitles(
                                sourceCopyDocumentJson?.ToDirectoryName,
                                UserActionsHelper.GetFolderUrl(
                                    _messageSettingsService,
                                    sourceCopyDocumentJson?.ToDirectoryId
                                ),
                                view,
                                EntityTypes.Directory,
                                culture
                            );
                        }

                        break;

                    // The event's page link needs both the event id and its start date, which
                    // GetEventUrl receives together.
                    case ActivityTypes.AddEvent:
                        var addEventJson = json.Deserialize<AddEventUserActionJson>();
                        // The title text reads Event.Name directly, while the URL arguments use
                        // null-conditional access.
                        AddToTitles(
                            addEventJson.Event.Name,
                            UserActionsHelper.GetEventUrl(
                                _messageSettingsService,
                                addEventJson?.Event?.Id,
                                addEventJson?.Event?.StartDate
                            ),
                            view,
                            EntityTypes.Calendar
                        );

                        break;

                    // The shown name comes from the request's current directory, while the link
                    // uses the entity id carried by the payload's link.
                    case ActivityTypes.DirectoryOpenUid:
                        var directoryOpenUidJson = json.Deserialize<DirectoryOpenUidUserActionJson>();

                        AddToTitles(
                            directoryOpenUidJson?.Request.Current.Name,
                            UserActionsHelper.GetFolderUrl(
                                _messageSettingsService,
                                directoryOpenUidJson?.Link.EntityId
                            ),
                            view,
                            EntityTypes.Directory,
                            culture
                        );
                        break;

                    // Flexible-table links have no display name in the payload, so the project id
                    // itself becomes the title text.
                    case ActivityTypes.ProjectFlexibleTableLink:
                        var projectFlexibleTableLinkJson = json.Deserialize<ProjectFlexibleTableLinkUserActionJson>();

                        // The id is formatted with the invariant culture so the text does not vary
                        // with server locale; a project id of 15 gives the title "15", linked to
                        // the project URL for 15.
                        AddToTitles(
                            projectFlexibleTableLinkJson?.Link?.ProjectId.ToString(CultureInfo.InvariantCulture),
                            UserActionsHelper.GetProjectUrl(
                                _messageSettingsService,
                                projectFlexibleTableLinkJson?.Link?.ProjectId
                            ),
                            view,
                            EntityTypes.Projects
                        );

                        break;

                    // Category titles carry no link: null is passed as the URL.
                    case ActivityTypes.AdministrativeCategory:
                        var administrativeCategoryJson = json.Deserialize<AdministrativeCategoryUserActionJson>();
                        AddToTitles(
                            administrativeCategoryJson.Category.Name,
                            null,
                            view,
                            EntityTypes.AccessCategory
                        );

                        break;

                    // Policy titles have no link and use default(EntityTypes), the enum member
                    // whose value is zero.
                    case ActivityTypes.ProhibitingPolicy:
                        var prohibitingPolicyJson = json.Deserialize<ProhibitingPolicyUserActionJson>();

                        AddToTitles(
                            prohibitingPolicyJson?.PolicyName,
                            null,
                            view,
                            default(EntityTypes)
                        );
                        break;

                    // The entity type for this title comes from the payload rather than from a
                    // fixed value, so it follows whatever kind of entity the category was assigned
                    // to.
                    case ActivityTypes.AssignCategory:
                        var assignCategoryJson = json.Deserialize<AssignCategoryUserActionJson>();

                        AddToTitles(
                            assignCategoryJson.CategoryName,
                            null,
                            view,
                            assignCategoryJson.EntityType
                        );

                        break;

                    // Any activity type without a case, including Unknown, nulls the view so the
                    // check below drops the record.
                    default:
                        view = null;
                        break;
                }

                // Reaching this point with a non-null view means one of the cases above matched,
                // even if that case added no titles.
                if (view != null)
                {
                    // The confirmation payload is read from the same parsed document as the case's
                    // payload, so both use one parse.
                    var confirmationsJson = json.Deserialize<ConfirmationUserActionJson>();
                    // Confirmations are filled only when the item's ObjectId, held in ItemId, is a
                    // defined ConfirmationTypes value; that value is cast and used to select the
                    // confirmations. For any other id, including the zero used when the object id
                    // is missing, Confirmations is null.
                    view.Confirmations = Enum.IsDefined(typeof(ConfirmationTypes), view.ItemId)
                        ? confirmationsJson.GetConfirmationsByType((ConfirmationTypes)view.ItemId)
                        : null;

                    // Copies the record's shared fields onto the view. It runs after the switch,
                    // so any field it also writes takes its value here rather than the one set in
                    // a case above.
                    data.ConvertTo(view);

                    // Only views that survived the default branch are added, so the result can
                    // hold fewer rows than the data service returned.
                    result.Add(view);
                }
            }

            // The list is complete only after every record has been processed; nothing is
            // streamed.
            return result;
        }

        /// <summary>
        /// Builds one export row for every stored record, unlike the view method: records with no
        /// matching case are still exported with only the fields item.ConvertTo copies. Each case
        /// deserializes the payload and calls a ConvertTo overload, chosen at compile time by the
        /// payload's static type, to overwrite ObjectId and Page.
        /// </summary>
        public async Task<List<UserActionExportItem>> GetUserActionsForExportAsync(UserActionContext context)
        {
            // Uses the same data service call as the view method, so an export and a view for the
            // same context cover the same records.
            var data = await _userActionsDataService.GetUserActionsAsync(context);
            var exportDataSource = new List<UserActionExportItem>();
            foreach (var item in data)
            {
                // The culture is resolved the same way as for views, but here only the ImportUsers
                // case uses it.
                string culture = CultureInfo.InvariantCulture.Name;
                if (EnumServices.TryParse(item.Culture, out Language lang))
                {
                    culture = Translations.GetCultureName(lang);
                }
                // The row is created fresh for every record, and the record's common fields are
                // copied onto it before the switch.
                var exportItem = new UserActionExportItem();
                // This copy runs first, so every ConvertTo overload below can overwrite the
                // ObjectId and Page it set and read the TypeName it filled.
                item.ConvertTo(exportItem);

                // Undefined activity numbers become Unknown, which has no case below, so such rows
                // keep only the copied fields.
                ActivityTypes? activityType =
                    Enum.IsDefined(typeof(ActivityTypes), (int?)item.ActivityType) ? (ActivityTypes)item.ActivityType
                    : ActivityTypes.Unknown;
                using JsonDocument json = JsonDocument.Parse(item.SerializedParameter);

                // Several activity types share one payload type and therefore one overload, which
                // makes their ObjectId and Page come out the same way.
                switch (activityType)
                {
                    // Overload resolution picks the ConvertTo whose second parameter best matches
                    // the payload type; the base-typed overload serves payload types with no
                    // closer match.
                    case ActivityTypes.AdministrativeCategory:
                        var catData = json.Deserialize<AdministrativeCategoryUserActionJson>();
                        ConvertTo(item, catData, exportItem);

                        break;

                    // Export reads a different payload type for deleted documents than the view
                    // path does, and its overload takes the id from the payload's own Id.
                    case ActivityTypes.DeleteDocument:
                        var deleteDocData = json.Deserialize<DeleteDocumentUserActionJson>();
                        ConvertTo(item, deleteDocData, exportItem);

                        break;

                    // Deleted directories are exported from the same payload type the view path
                    // reads.
                    case ActivityTypes.DeleteDirectory:
                        var deleteDirData = json.Deserialize<DeleteDirectoryUserActionJson>();
                        ConvertTo(item, deleteDirData, exportItem);

                        break;

                    case ActivityTypes.DownloadDocument:
                        var downDocData = json.Deserialize<DownloadDocumentUserActionJson>();
                        ConvertTo(item, downDocData, exportItem);

                        break;

                    case ActivityTypes.DownloadDocumentByLink:
                        var downDocByLinkData = json.Deserialize<DownloadDocumentByLinkUserActionJson>();
                        ConvertTo(item, downDocByLinkData, exportItem);

                        break;

                    // Flexible-table links are exported through the overload matching their
                    // payload type.
                    case ActivityTypes.ProjectFlexibleTableLink:
                        var jsonObj = json.Deserialize<ProjectFlexibleTableLinkUserActionJson>();
                        ConvertTo(item, jsonObj, exportItem);

                        break;

                    case ActivityTypes.GetDocuments:
                        var getDocsData = json.Deserialize<GetDocumentsUserActionJson>();
                        ConvertTo(item, getDocsData, exportItem);

                        break;

                    case ActivityTypes.DirectoryOpenUid:
                        var diropenUidData = json.Deserialize<DirectoryOpenUidUserActionJson>();
                        ConvertTo(item, diropenUidData, exportItem);

                        break;

                    // Sharing, removing a share and changing a user role all deserialize the share
                    // payload, so their export fields are produced the same way.
                    case ActivityTypes.EntityShare:
                        var entityData = json.Deserialize<EntityShareUserActionJson>();
                        ConvertTo(item, entityData, exportItem);

                        break;

                    case ActivityTypes.DeleteShare:
                        var deleteEntityData = json.Deserialize<EntityShareUserActionJson>();
                        ConvertTo(item, deleteEntityData, exportItem);

                        break;

                    // A role change is read with the share payload type, so it exports exactly
                    // like the two share cases above.
                    case ActivityTypes.ChangeUserRole:
                        var changeUserRole = json.Deserialize<EntityShareUserActionJson>();
                        ConvertTo(item, changeUserRole, exportItem);

                        break;

                    // Adding a role reads a user-group payload, which is not one of the document
                    // or directory types with a dedicated overload here.
                    case ActivityTypes.AddRole:
                        var addRoleData = json.Deserialize<UserGroupUserActionJson>();
                        ConvertTo(item, addRoleData, exportItem);

                        break;

                    case ActivityTypes.RestoreDirectory:
                        var restoreDirData = json.Deserialize<RestoreDirectoryUserActionJson>();
                        ConvertTo(item, restoreDirData, exportItem);

                        break;

                    case ActivityTypes.MoveDocument:
                        var moveDocumentExport = json.Deserialize<MoveDocumentUserActionJson>();
                        ConvertTo(item, moveDocumentExport, exportItem);

                        break;

                    // Copying, moving, restoring from and moving to an archive all use the
                    // directory payload, so each exports the directory id and folder link.
                    case ActivityTypes.CopyDirectory:
                        var copyDirExport = json.Deserialize<DirectoryUserActionJson>();
                        ConvertTo(item, copyDirExport, exportItem);

                        break;

                    case ActivityTypes.DeleteUser:
                        var deleteUserExport = json.Deserialize<DeleteUserUserActionJson>();
                        ConvertTo(item, deleteUserExport, exportItem);

                        break;

                    case ActivityTypes.BlockUser:
                        var blockUserExport = json.Deserialize<BlockUserUserActionJson>();
                        ConvertTo(item, blockUserExport, exportItem);

                        break;

                    case ActivityTypes.MigrateUserData:
                        var migrateUserDataExport = json.Deserialize<MigrateUserDataUserActionJson>();
                        ConvertTo(item, migrateUserDataExport, exportItem);

                        break;

                    case ActivityTypes.MoveDirectory:
                        var moveDirectoryExport = json.Deserialize<DirectoryUserActionJson>();
                        ConvertTo(item, moveDirectoryExport, exportItem);

                        break;

                    // Adding an editor and archiving a document use the document payload, so both
                    // export the document id and document page.
                    case ActivityTypes.AddDocumentEditor:
                        var documentUserActionJson = json.Deserialize<DocumentUserActionJson>();
                        ConvertTo(item, documentUserActionJson, exportItem);

                        break;

                    case ActivityTypes.RenameDocument:
                        var sourceDocumentJson = json.Deserialize<RenameDocumentUserActionJson>();
                        ConvertTo(item, sourceDocumentJson, exportItem);

                        break;

                    case ActivityTypes.RestoreFromArchive:
                        var sourceDirectoryJson = json.Deserialize<DirectoryUserActionJson>();
                        ConvertTo(item, sourceDirectoryJson, exportItem);

                        break;

                    case ActivityTypes.MoveToArchive:
                        var targetDirectoryJson = json.Deserialize<DirectoryUserActionJson>();
                        ConvertTo(item, targetDirectoryJson, exportItem);

                        break;

                    case ActivityTypes.MoveToArchiveDoc:
                        var sourceCopyDocumentJson = json.Deserialize<DocumentUserActionJson>();
                        ConvertTo(item, sourceCopyDocumentJson, exportItem);

                        break;

                    // Upload and add-document payloads each have their own overload, which take
                    // the id from different places: Document.Id for uploads, the top-level Id for
                    // additions.
                    case ActivityTypes.UploadDocument:
                        var uploadDocumentJson = json.Deserialize<UploadDocumentUserActionJson>();
                        ConvertTo(item, uploadDocumentJson, exportItem);

                        break;

                    case ActivityTypes.AddDocument:
                        var addDocumentJson = json.Deserialize<AddDocumentUserActionJson>();
                        ConvertTo(item, addDocumentJson, exportItem);

                        break;

                    // Opening, showing a document and deleting a user avatar all read the
                    // document-open payload, so the three export the same way.
                    case ActivityTypes.DocumentOpen:
                        var documentOpenJson = json.Deserialize<DocumentOpenUserActionJson>();
                        ConvertTo(item, documentOpenJson, exportItem);

                        break;

                    // Showing a document has no case in the view method, so these records appear
                    // only in exports.
                    case ActivityTypes.ShowDocument:
                        var showDocumentJson = json.Deserialize<DocumentOpenUserActionJson>();
                        ConvertTo(item, showDocumentJson, exportItem);

                        break;

                    case ActivityTypes.DocumentEdit:
                        var documentEditJson = json.Deserialize<DocumentEditUserActionJson>();
                        ConvertTo(item, documentEditJson, exportItem);

                        break;

                    case ActivityTypes.DocumentCollaboration:
                        var documentCollaborationJson = json.Deserialize<DocumentCollaborationUserActionJson>();
                        ConvertTo(item, documentCollaborationJson, exportItem);

                        break;

                    // The avatar deletion reuses the document-open payload type, so it exports
                    // exactly like opening a document.
                    case ActivityTypes.DeleteUserAvatar:
                        var deleteUserAvatarJson = json.Deserialize<DocumentOpenUserActionJson>();
                        ConvertTo(item, deleteUserAvatarJson, exportItem);

                        break;

                    // Event payloads have no dedicated overload here; they take the overload for
                    // the closest matching type.
                    case ActivityTypes.AddEvent:
                        var addEventJson = json.Deserialize<AddEventUserActionJson>();
                        ConvertTo(item, addEventJson, exportItem);
                        break;

                    case ActivityTypes.DeleteEvent:
                        var deleteEventJson = json.Deserialize<DeleteEventActionJson>();
                        ConvertTo(item, deleteEventJson, exportItem);
                        break;

                    // Impersonation exports the impersonated user, not the acting one, through its
                    // own overload.
                    case ActivityTypes.Impersonation:
                        var impersonationJson = json.Deserialize<ImpersonationUserActionJson>();
                        ConvertTo(item, impersonationJson, exportItem);
                        break;

                    // Adding and removing favorites share one payload and one overload, which
                    // links to the contacts page.
                    case ActivityTypes.AddFavorite:
                        var addFavoritesJson = json.Deserialize<AddDeleteFavoriteUserActionJson>();
                        ConvertTo(item, addFavoritesJson, exportItem);
                        break;

                    case ActivityTypes.DeleteFavorite:
                        var deleteFavoritesJson = json.Deserialize<AddDeleteFavoriteUserActionJson>();
                        ConvertTo(item, deleteFavoritesJson, exportItem);
                        break;

                    // Import records change the row's type name instead of its object id or page.
                    case ActivityTypes.ImportUsers:
                        var importUserJson = json.Deserialize<ImportUsersUserActionJson>();
                        // The only call that receives the culture, which the type name needs for
                        // localization.
                        ConvertTo(item, importUserJson, exportItem, culture);
                        break;
                }

                // Added whether or not any case matched, so the export has exactly one row per
                // record returned.
                exportDataSource.Add(exportItem);
            }

            return exportDataSource;
        }

        /// <summary>
        /// For added documents, the object id and page both come from the payload's top-level Id.
        /// For example, an Id of 123 gives ObjectId "123" and the document URL for 123.
        /// </summary>
        private void ConvertTo(UserActionData item, AddDocumentUserActionJson json, UserActionExportItem exportItem)
        {
            // A null payload gives a null id string, which the coalesce turns into an empty
            // ObjectId.
            exportItem.ObjectId = json?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            exportItem.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService, json?.Id);
        }

        /// <summary>
        /// Upload payloads nest the document, so the id is read from Document.Id rather than from a
        /// top-level field.
        /// </summary>
        private void ConvertTo(UserActionData item, UploadDocumentUserActionJson json, UserActionExportItem exportItem)
        {
            // Only the payload itself is null-checked in this expression; the empty-string
            // fallback applies when the whole payload is null.
            exportItem.ObjectId = json?.Document.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;

            exportItem.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService,
                json?.Document?.Id);
        }

        /// <summary>
        /// Serves any payload type with no closer overload. It ignores the payload entirely and
        /// points the row at the acting user: ObjectId is the record's UserId, and Page is that
        /// user's profile.
        /// </summary>
        private void ConvertTo(UserActionData item, UserActionJsonBase json, UserActionExportItem exportItem)
        {
            // The user id is formatted with the invariant culture, so a UserId of 42 always yields
            // "42".
            exportItem.ObjectId = item.UserId.ToString(CultureInfo.InvariantCulture);
            exportItem.Page = UserActionsHelper.GetProfileUrl(_messageSettingsService, item.UserId);
        }

        /// <summary>
        /// Points the row at the impersonated target user, not at the user who acted.
        /// </summary>
        private void ConvertTo(UserActionData item, ImpersonationUserActionJson json, UserActionExportItem exportItem)
        {
            // When the payload is null, ObjectId becomes empty through the coalesce.
            exportItem.ObjectId = json?.TargetUserId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // Page also becomes empty for a null payload instead of a profile link built without
            // an id.
            exportItem.Page = json == null ? string.Empty : UserActionsHelper.GetProfileUrl(_messageSettingsService, json.TargetUserId);
        }

        /// <summary>
        /// Leaves ObjectId and Page as item.ConvertTo set them and only recomputes TypeName.
        /// </summary>
        private void ConvertTo(UserActionData item, ImportUsersUserActionJson json, UserActionExportItem exportItem, string culture)
        {
            // A null payload falls back to default(UserImportMode), the zero mode; the current
            // TypeName and the record's culture are passed along with it.
            exportItem.TypeName = GetImportUsersTypeName(json?.Mode ?? default(UserImportMode), culture, exportItem.TypeName);
        }

        /// <summary>
        /// Deleted-document exports take the id from the payload's top-level Id, the same rule as
        /// for added documents.
        /// </summary>
        private void ConvertTo(UserActionData item, DeleteDocumentUserActionJson json, UserActionExportItem exportItem)
        {
            // As elsewhere, a null payload yields an empty ObjectId rather than null.
            exportItem.ObjectId = json?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            exportItem.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService,
                json?.Id);
        }

        /// <summary>
        /// Directory payloads may carry a nested Directory object or a flat DirectoryId, and the
        /// nested one wins for both fields.
        /// </summary>
        private void ConvertTo(UserActionData item, DirectoryUserActionJson json, UserActionExportItem exportItem)
        {
            // The nested id is tried first, then the flat DirectoryId, then empty. For example,
            // with no nested object and DirectoryId 7, ObjectId is "7".
            exportItem.ObjectId = json?.Directory?.Id.ToString(CultureInfo.InvariantCulture) ??
                                  json?.DirectoryId.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // The folder link follows the same preference, so ObjectId and Page refer to the same
            // directory.
            exportItem.Page = UserActionsHelper.GetFolderUrl(_messageSettingsService,
                json?.Directory?.Id ?? json?.DirectoryId);
        }

        /// <summary>
        /// Exports the nested document's id and its document page.
        /// </summary>
        private void ConvertTo(UserActionData item, DocumentUserActionJson documentJson, UserActionExportItem exportItem)
        {
            // Unlike the other overloads, this line has no empty-string fallback, so a null
            // payload leaves ObjectId null.
            exportItem.ObjectId = documentJson?.Document.Id.ToString(CultureInfo.InvariantCulture);
            exportItem.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService,
                documentJson?.Document?.Id);
        }

        /// <summary>
        /// Favorites export the favorited entity's id, while the page is the contacts URL from
        /// settings, not a page for that entity.
        /// </summary>
        private void ConvertTo(UserActionData item, AddDeleteFavoriteUserActionJson json, UserActionExportItem exportItem)
        {
            exportItem.ObjectId = json?.Entity?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // When the ContactsUrl setting returns null, Page is set to an empty string.
            exportItem.Page = _messageSettingsService.GetByKey(MessageKeys.ContactsUrl) ?? "";
        }

        /// <summary>
        /// Same object id rule as the favorites overload above, but the page is the document URL
        /// for the favorited entity's id.
        /// </summary>
        private void ConvertToDocumentFavorite(UserActionData item, AddDeleteFavoriteUserActionJson json, UserActionExportItem exportItem)
        {
            // A null payload or a missing Entity yields an empty ObjectId, and the page is built
            // with a null id.
            exportItem.ObjectId = json?.Entity?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            exportItem.Page = UserActionsHelper.GetDocumentUrl(_messageSettingsService,
                json?.Entity?.Id);
        }
    }
}
