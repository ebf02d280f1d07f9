/*
 * Decides which directories and documents may offer external links, places a requested directory
 * under a known root with its parents and access rights, and sorts folder groups by author or
 * owner. CheckExternalLinksSettings runs two passes in a fixed order: customer settings and rules
 * first, then prohibiting policies. FillDirectory relies on TryFindRootParentsTree to set the root
 * by ref before choosing how to load the directory. CheckDirectoryRights tries the user's rights
 * before the access link's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Directory service.
    /// </summary>
    public sealed partial class DirectoryService : IDirectoryService, IDisposable
    {
        /// <summary>
        /// With more than one author ID, func picks each child's user from the loaded users, and
        /// that user's contact full name (empty when the user or contact is missing) is written to
        /// OrderedBy and sorted alphanumerically. With one or no author, children are ordered by
        /// OwnerId and OrderedBy is left untouched. E.g. authors {7, 9} loads two users, while
        /// authors {7} never calls the user service.
        /// </summary>
        private IEnumerable<DocumentDirectoryDataModel> SortFoldersByFunc(List<long> authors, bool sortOrderDesc, IGrouping<long?, DocumentDirectoryDataModel> children, Func<DocumentDirectoryDataModel, Dictionary<long, Contracts.Models.User>, Contracts.Models.User> func)
        {
            IEnumerable<DocumentDirectoryDataModel> orderedChildren = null;
            if (authors.Count > 1)
            {
                var dict = _userService.GetByIds(authors).ToDictionary(x => x.Id);
                foreach (var child in children)
                {
                    var user = func(child, dict);
                    if (user != null)
                    {
                        child.OrderedBy = user.Contact == null ? string.Empty : user.Contact.GetFullName();
                    }
                    else
                    {
                        child.OrderedBy = string.Empty;
                    }
                }

                orderedChildren = sortOrderDesc ? children.OrderByDescendingAlphaNumeric(x => x.OrderedBy) : children.OrderByAlphaNumeric(x => x.OrderedBy);
            }
            else
            {
                orderedChildren = sortOrderDesc ? children.OrderByDescending(x => x.OwnerId) : children.OrderBy(x => x.OwnerId);
            }
            return orderedChildren;
        }

        /// <summary>
        /// The policy pass only clears flags that are true when it runs, so it must come after the
        /// customer pass has set them.
        /// </summary>
        private void CheckExternalLinksSettings(List<DocumentDirectoryDataModel> directories, Contracts.Models.User currentUser)
        {
            ApplyCustomerExternalLinksSettings(directories, currentUser);
            ApplyExternalLinkPolicies(directories, currentUser);
        }

        /// <summary>
        /// Walks the tree depth first, one policy call per directory or document whose flag is
        /// true, and a denied check sets that flag to false. A flag that is already false is never
        /// checked or raised, and with no current user nothing changes.
        /// </summary>
        private void ApplyExternalLinkPolicies(ICollection<DocumentDirectoryDataModel> directories, Contracts.Models.User currentUser)
        {
            if (currentUser is null
                || !directories.FastAny())
            {
                return;
            }

            foreach (var directory in directories)
            {
                if (directory.IsEnabledExternalLinks
                    && !IsCreateExternalLinkAllowed(EntityTypes.Directory, directory.Id, currentUser))
                {
                    directory.IsEnabledExternalLinks = false;
                }

                // A null Documents collection is walked as empty, so the directory's children are
                // still visited.
                foreach (var document in directory.Documents ?? Enumerable.Empty<DocumentDataModel>())
                {
                    if (document.IsEnabledExternalLinks
                        && !IsCreateExternalLinkAllowed(EntityTypes.Document, document.Id, currentUser))
                    {
                        document.IsEnabledExternalLinks = false;
                    }
                }

                ApplyExternalLinkPolicies(directory.Children?.ToList(), currentUser);
            }
        }

        /// <summary>
        /// Asks the prohibiting-policy service about one entity in the Disk module under action
        /// code 100002; entityType says whether the ID is a directory or a document.
        /// </summary>
        private bool IsCreateExternalLinkAllowed(EntityTypes entityType, long entityId, Contracts.Models.User currentUser)
        {
            return _prohibitingPolicyCheckAccessService.IsAccessActionAllowed(new CheckAccessActionRequest
            {
                Module = Modules.Disk,
                Action = 100002,
                EntityType = entityType,
                EntityIds = new List<long> { entityId },
                User = currentUser
            });
        }

        /// <summary>
        /// A lone directory has its own flag reset to false first, and for UserRoot,
        /// DescriptionFolder and MyDocument only its documents are then processed. Otherwise the
        /// first directory's customer supplies the settings for the whole list.
        /// </summary>
        private void ApplyCustomerExternalLinksSettings(List<DocumentDirectoryDataModel> directories, Contracts.Models.User currentUser)
        {
            if (!directories.FastAny())
            {
                return;
            }

            if (directories.Count == 1)
            {
                var directory = directories[0];

                var directoryType = directory.Type;
                directory.IsEnabledExternalLinks = false;
                if (directoryType == DirectoryType.UserRoot || directoryType == DirectoryType.DescriptionFolder || directoryType == DirectoryType.MyDocument)
                {
                    SetSettingsForDocuments(directories);
                    return;
                }
            }

            var customerId = directories.Select(x => x.CustomerId).FirstOrDefault();
            var customerSettings = _customerSettingsService.Get(customerId);
            var linkSettings = customerSettings?.ExternalLinksSettings;

            // Links are opened for all directories when the customer has no link settings and no
            // default LockExternalLink message exists, when settings exist and are not disabled,
            // or when there is no current user. E.g. settings with IsDisabled false pass true to
            // SetSettingsForChildren for every directory, and the rules below are skipped.
            if ((linkSettings is null
                    ? _messageSettingsService.GetDefault(MessageKeys.LockExternalLink) is null
                    : !linkSettings.IsDisabled)
                || currentUser is null)
            {
                directories.ForEach(x => SetSettingsForChildren(x, true));
                SetSettingsForDocuments(directories);
                return;
            }

            var linkSettings2 = customerSettings?.ExternalLinksSettings;
            // Reached only when links are locked for a known user; with rules off or empty, no
            // directory is opened here.
            if (linkSettings2 != null && linkSettings2.IsEnabledRules && linkSettings2.Rules.FastAny())
            {
                directories.ForEach(directory =>
                {
                    // Rules are matched against the root's type, falling back to the directory's
                    // own type when GetRoot finds no root.
                    var rootType = GetRoot(directory.Id)?.Type ?? directory.Type;
                    var roles = currentUser.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0);
                    foreach (var rule in linkSettings2.Rules)
                    {
                        var ruleRoles = rule.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0);
                        var ruleDirectories = rule.ExternalLinkRuleDirectory ?? new List<ExternalLinkRuleDirectory>(0);

                        // A rule applies when the user shares at least one role ID with it and it
                        // either lists no directory kinds or lists the kind mapped from the root
                        // type. E.g. user roles {3, 5} and rule roles {5} with no directory kinds
                        // match any folder.
                        if (roles.Join(ruleRoles, x => x, y => y, (x, y) => x).FastAny())
                        {
                            if (!ruleDirectories.FastAny() || ruleDirectories.Contains(MapDirectoryType(rootType)))
                            {
                                SetSettingsForChildren(directory, true);
                            }
                        }
                    }
                });
            }

            SetSettingsForDocuments(directories);
        }

        /// <summary>
        /// Only three directory types map to a specific rule kind; every other type maps to Common.
        /// </summary>
        private static ExternalLinkRuleDirectory MapDirectoryType(DirectoryType type)
        {
            ExternalLinkRuleDirectory externalLinkRuleDirectory;
            switch (type)
            {
                case DirectoryType.DepartmentRoot:
                    externalLinkRuleDirectory = ExternalLinkRuleDirectory.MyDocuments;
                    break;
                case DirectoryType.FamilyFolder:
                    externalLinkRuleDirectory = ExternalLinkRuleDirectory.Family;
                    break;
                case DirectoryType.Shareds:
                    externalLinkRuleDirectory = ExternalLinkRuleDirectory.Shared;
                    break;
                default:
                    externalLinkRuleDirectory = ExternalLinkRuleDirectory.Common;
                    break;
            }
            return externalLinkRuleDirectory;
        }

        /// <summary>
        /// Returns the requested access type when the user, or failing that the link, grants it,
        /// and returns Deny when the user or the link holds a Deny right. E.g. a user without Write
        /// but with Deny gets Deny back instead of an error. A null directory raises NotFound, and
        /// neither grants nor Deny raises ArgumentWrong.
        /// </summary>
        private AccessType CheckDirectoryRights(DocumentDirectoryRequest request, DocumentDirectory directory, AccessType accessType)
        {
            if (directory == null)
            {
                throw new ApiException( ApiStatusCode.NotFound, "Directory can not be null");
            }

            if (request.User == null || !HasRightsToDirectory(directory, request.User, accessType))
            {
                // The user's Deny is checked before the link is consulted, so a link cannot lift
                // it.
                if (request.User != null && HasRightsToDirectory(directory, request.User, AccessType.Deny))
                {
                    accessType = AccessType.Deny;
                }
                else if (request.AccessByLink == null || !HasRightToDirectory(request.AccessByLink, directory.Id, accessType))
                {

                    if (request.AccessByLink != null && HasRightToDirectory(request.AccessByLink, directory.Id, AccessType.Deny))
                    {
                        accessType = AccessType.Deny;
                    }
                    else
                    {
                        throw new ApiException(ApiStatusCode.ArgumentWrong, $"User does not have access rights to directory: {directory.Id}");
                    }
                }
            }

            return accessType;
        }

        private void FillDirectory(DocumentDirectoryRequest request, Dictionary<long, DocumentDirectoryDataModel> result)
        {
            var currentUser = request.User;
            // Roots given in the request are used as they are; otherwise they are loaded for the
            // current user.
            var roots = request.Roots ?? GetRootDirectories(currentUser);
            if (request.Id == null)
            {
                foreach (var rootDirectory in roots.Values)
                {
                    // && binds tighter than ||, so SystemRoot is skipped for every user, super
                    // admins included, while UserRoot is shown only to super admins.
                    if (rootDirectory.Type == DirectoryType.UserRoot && !currentUser.IsSuperAdmin() || rootDirectory.Type == DirectoryType.SystemRoot)
                        continue;
                    result[rootDirectory.Id] = rootDirectory.Map(currentUser);
                }

                return;
            }

            var directoryId = request.Id.Value;
            // The filter carries the current user only as OwnerId and leaves User null.
            var directoryFilter = new GetDocumentDirectory
            {
                Ids = new long[] { directoryId },
                User = null,
                OwnerId = currentUser?.Id,
                IsRecursive = request.Recursive,
                IncludeHidden = request.IncludeHidden,
            };

            var root = roots.Values.FirstOrDefault(x => x.Id == directoryId);

            // root stays set when the Id is itself a root; otherwise TryFindRootParentsTree may
            // set it, and if it is still null the directory is loaded straight from the
            // repository.
            var parents = TryFindRootParentsTree(request, directoryId, roots, ref root);
            if (root is null)
            {
                var d = _documentDirectoryRepository.GetDirectories(directoryFilter);

                foreach (var directory in d)
                {
                    result[directory.Id] = directory.Map(currentUser);
                }
            }

            else
            {
                FillDirectoryRootFound(request, result, root, currentUser, directoryFilter, parents, roots);
            }

            if (request.Id != null)
            {
                FillParents(result, roots, currentUser, null, new long[] { request.Id.Value });
                if (currentUser != null)
                {
                    // Folders the user owns and MyDocument folders are skipped, so rights are
                    // looked up only for other folders.
                    var foldersIds = result
                        .Values
                        .Where(x => x.OwnerId != currentUser.Id && x.Type != DirectoryType.MyDocument)
                        .Select(x => x.Id)
                        .ToList();

                    if (foldersIds.FastAny())
                    {
                        var aceItems = _accessRightsService.GetRightsAsync(foldersIds, currentUser, EntityTypes.Directory).Result;
                        foreach (var accessRight in aceItems.Values)
                        {
                            // Rights for IDs not present in the result are ignored.
                            if (result.TryGetValue(accessRight.Id, out var directory))
                            {
                                var accessType = accessRight.Type;
                                var accessTypes = new List<AccessType>();

                                // A fresh list is passed to MapAccessRightType for each folder and
                                // then stored on it as AccessTypes alongside the mapped
                                // AccessType.
                                directory.AccessType = accessType.MapAccessRightType(accessTypes);
                                directory.AccessTypes = accessTypes;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing and returns null when root is already set. Otherwise a known user with an
        /// empty parent chain, or with a single parent that is not a root, gets the chain from
        /// StartRestoreTree. Any root among the parents marks the directory as found, but only a
        /// DepartmentRoot is assigned to root.
        /// </summary>
        private List<long> TryFindRootParentsTree(DocumentDirectoryRequest request,
            long directoryId, Dictionary<DirectoryType, DocumentDirectory> roots, ref DocumentDirectory root)
        {
            List<long> parents = null;
            if (root is null)
            {
                parents = _directoryHierarchyRepository.GetParents(directoryId);
                // ToDictionary throws if two roots share an ID.
                var rootByIds = roots.Values.ToDictionary(x => x.Id);
                if (request.User != null)
                {
                    if (!parents.FastAny()
                        || parents.Count == 1 && !rootByIds.ContainsKey(parents[0]))
                    {
                        parents = StartRestoreTree(directoryId, parents);
                    }
                }

                var isFound = false;
                foreach (var parentId in parents)
                {
                    if (rootByIds.TryGetValue(parentId, out var dir))
                    {
                        if (dir.Type == DirectoryType.DepartmentRoot)
                            root = dir;
                        isFound = true;
                    }
                }

                // The tree is restored again when the request's current directory belongs to the
                // requesting user; two null IDs also compare equal here.
                if (!isFound && request.Current?.OwnerId == request.User?.Id)
                {
                    parents = StartRestoreTree(directoryId, parents);
                }

                // An unplaced directory falls under the System root when one exists, so the caller
                // takes the root-found path.
                if (!isFound && roots.TryGetValue(DirectoryType.System, out var systemDir))
                {
                    root = systemDir;
                }
            }

            return parents;
        }
    }
}
