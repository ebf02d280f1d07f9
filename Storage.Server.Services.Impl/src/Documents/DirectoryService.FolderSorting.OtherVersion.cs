/*
 * Helpers for the partial DirectoryService that map directories to folder-tree nodes, sort tree
 * nodes and groups of child folders by a requested field, apply customer external-link settings to
 * a list of directories, and decide which access level a request gets to a directory. The sorting
 * helpers read a field name and a numeric sort order but read that order in opposite ways. Folder
 * sorting by uploader or owner loads users and writes their names onto the models before ordering.
 * The rights check tries the user first, then the access link, and may lower the requested access
 * to InheritedRead instead of failing.
 */
using System.Globalization;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Catalogs.Entities;
using Storage.Server.Contracts.Common.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Extensions;
using Storage.Server.Services.Notifications.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.Settings.Entities.Settings;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService
{
    /// <summary>
    /// Builds one tree node. A directory missing from hasChildren counts as having no children. A
    /// childless node gets an empty Children list, while a node with children has Children left
    /// null. When overrideParentId is true, parentIdOverride is used even if it is null, which
    /// turns the node into a root.
    /// </summary>
    private static DocumentFolderTreeNodeDataModel MapTreeNode(
        DocumentDirectory directory,
        Dictionary<long, bool> hasChildren,
        long? parentIdOverride,
        bool overrideParentId)
    {
        var hasChildrenFlag = hasChildren.TryGetValue(directory.Id, out var has) && has;
        var resolvedParentId = overrideParentId ? parentIdOverride : directory.ParentId;

        return new DocumentFolderTreeNodeDataModel
        {
            Id = directory.Id.ToString(CultureInfo.InvariantCulture),
            ParentId = resolvedParentId?.ToString(CultureInfo.InvariantCulture),
            Name = directory.Name,
            HasChildren = hasChildrenFlag,
            Children = hasChildrenFlag ? null : new List<DocumentFolderTreeNodeDataModel>(0),
            Order = directory.Order
        };
    }
    /// <summary>
    /// An empty list is returned as is. A null or unparseable sortField, and any field other than
    /// Name or Id, falls back to Order then Name, and the requested direction is ignored.
    /// </summary>
    private static IEnumerable<DocumentFolderTreeNodeDataModel> SortTreeNodes(
        List<DocumentFolderTreeNodeDataModel> nodes,
        string? sortField,
        int? sortOrder)
    {
        if (!nodes.FastAny()) return nodes;
        // Any non-zero value means descending, so null and 0 both sort ascending.
        var descending = sortOrder.HasValue && sortOrder.Value != 0;
        // Enum.TryParse also accepts numeric strings, even ones that match no named member. Such
        // values reach the final fallback below.
        if (!Enum.TryParse(sortField, out Storage.Server.Dal.Files.Entities.DocumentSortField field))
            return nodes.OrderBy(x => x.Order).ThenBy(x => x.Name);
        switch (field)
        {
            case DocumentSortField.Name:
                return descending
                    ? nodes.OrderByDescendingAlphaNumeric(static x => x.Name)
                    : nodes.OrderByAlphaNumeric(static x => x.Name);
            // Ids are parsed back to long so they sort by number. For example, "10" comes after
            // "9" instead of before it.
            case DocumentSortField.Id:
                return descending
                    ? nodes.OrderByDescending(x => long.Parse(x.Id, CultureInfo.InvariantCulture))
                    : nodes.OrderBy(x => long.Parse(x.Id, CultureInfo.InvariantCulture));
        }

        return nodes.OrderBy(x => x.Order).ThenBy(x => x.Name);
    }

    /// <summary>
    /// Unlike SortTreeNodes, this sorts descending unless sortOrder is exactly 0, so a null order
    /// sorts descending. Enum.Parse throws for a null or unknown orderField rather than falling
    /// back.
    /// </summary>
    private IEnumerable<DocumentDirectoryDataModel> SortingFolders(IGrouping<long?, DocumentDirectoryDataModel> children, string orderField, int? sortOrder)
    {
        IEnumerable<DocumentDirectoryDataModel>? directories = null;
        var sortOrderDesc = true;
        if (sortOrder.HasValue && sortOrder.Value == 0)
        {
            sortOrderDesc = false;
        }

        var sortOrderField = (DocumentSortField)Enum.Parse(typeof(DocumentSortField), orderField);
        switch (sortOrderField)
        {
            case DocumentSortField.UploadedBy:
                {
                    // Only distinct, non-null author ids are collected. Their count decides in
                    // SortFoldersByFunc whether users are looked up at all.
                    var uniqueAuthor = children.Where(x => x.AuthorId.HasValue)
                        .Select(x => x.AuthorId!.Value)
                        .Distinct()
                        .ToList();
                    Func<DocumentDirectoryDataModel, Dictionary<long, User>, User?> func = (documentDirectoryDataModel, users) =>
                    {
                        // A null AuthorId looks up key 0. If no user is found, null is returned
                        // and the folder sorts under an empty name.
                        users.TryGetValue(documentDirectoryDataModel.AuthorId ?? default, out var user);
                        return user;
                    };

                    directories = SortFoldersByFunc(uniqueAuthor, sortOrderDesc, children, func);
                    break;
                }
            case DocumentSortField.OwnedBy:
                {
                    var uniqueOwner = children.Where(x => x.OwnerId.HasValue).Select(x => x.OwnerId!.Value).Distinct()
                        .ToList();
                    Func<DocumentDirectoryDataModel, Dictionary<long, User>, User?> func = (documentDirectoryDataModel, users) =>
                    {
                        users.TryGetValue(documentDirectoryDataModel.OwnerId ?? default, out var owner);
                        return owner;
                    };
                    directories = SortFoldersByFunc(uniqueOwner, sortOrderDesc, children, func);
                    break;
                }
            // Both dates sort by the same Timestamp value.
            case DocumentSortField.CreatedOn:
            case DocumentSortField.UpdatedOn:
                directories = sortOrderDesc
                     ? children.OrderByDescending(x => x.Timestamp)
                     : children.OrderBy(x => x.Timestamp);
                break;
            case DocumentSortField.Id:
                directories = sortOrderDesc
                    ? children.OrderByDescending(x => x.Id)
                    : children.OrderBy(x => x.Id);
                break;
            case DocumentSortField.Name:
                directories = sortOrderDesc
                      ? children.OrderByDescendingAlphaNumeric(x => x.Name)
                      : children.OrderByAlphaNumeric(x => x.Name);
                break;
            case DocumentSortField.Size:
                directories = sortOrderDesc
                     ? children.OrderByDescending(x => x.Size)
                     : children.OrderBy(x => x.Size);
                break;
            // Fields without a case leave the group in its existing order.
            default:
                directories = children;
                break;
        }
        return directories;
    }
    /// <summary>
    /// With two or more distinct ids, users are loaded once and each child's OrderedBy is
    /// overwritten with the resolved full name, or with an empty string when there is no user or
    /// contact. The group is then ordered alphanumerically by that name. With zero or one distinct
    /// id, no users are loaded and the group is ordered by OwnerId.
    /// </summary>
    private IEnumerable<DocumentDirectoryDataModel> SortFoldersByFunc(
        List<long> authors,
        bool sortOrderDesc,
        IGrouping<long?, DocumentDirectoryDataModel> children,
        Func<DocumentDirectoryDataModel, Dictionary<long, User>, User?> func)
    {
        IEnumerable<DocumentDirectoryDataModel>? directories = null;
        if (authors.Count > 1)
        {
            var dic = _userService.GetByIds(authors).ToDictionary(x => x.Id);
            foreach (var child in children)
            {
                var user = func(child, dic);
                child.OrderedBy = user?.Contact is null ? string.Empty : user.Contact.GetFullName();
            }
            directories = sortOrderDesc
                ? children.OrderByDescendingAlphaNumeric(x => x.OrderedBy)
                : children.OrderByAlphaNumeric(x => x.OrderedBy);
        }
        else
        {
            directories = sortOrderDesc
                ? children.OrderByDescending(x => x.OwnerId)
                : children.OrderBy(x => x.OwnerId);
        }
        return directories;
    }

    /// <summary>
    /// Returns at once on an empty list. Only the first directory's CustomerId is used to look up
    /// settings.
    /// </summary>
    private void CheckExternalLinksSettings(
        List<DocumentDirectoryDataModel> directories,
        User? currentUser)
    {
        if (!directories.FastAny())
        {
            return;
        }

        var customerId = directories.Select(x => x.CustomerId).FirstOrDefault();

        var settings = _customerSettingsService.Get(customerId);

        var externalLinksSettings = settings?.ExternalLinksSettings;

        // An explicit IsDisabled in the customer settings wins. Without one, links count as
        // disabled when no default message exists for the LockExternalLink key.
        var isDisabled = externalLinksSettings?.IsDisabled ??
                         _messageSettingsService.GetDefault(MessageKeys.LockExternalLink) is null;

        // When links are disabled or there is no current user, every directory goes through
        // SetSettingsForChildren with true and the rules are skipped.
        if (isDisabled || currentUser is null)
        {
            directories.ForEach(x => SetSettingsForChildren(x, true));
            SetSettingsForDocuments(directories);

            return;
        }

        var linkSettings = settings?.ExternalLinksSettings;

        // Rules are applied only when they are enabled and at least one exists. Otherwise the code
        // goes straight to SetSettingsForDocuments.
        if (linkSettings is not null
            && linkSettings.IsEnabledRules
            && linkSettings.Rules.FastAny())
        {
            directories.ForEach(directory =>
            {
                // The root directory's type is preferred, and the directory's own type is used
                // when GetRoot returns null.
                var type = GetRoot(directory.Id)?.Type ?? directory.Type;
                var roleIds = currentUser.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0);

                foreach (var item in linkSettings.Rules)
                {
                    var currentRoles = item.Roles?
                            .Select(x => x.Id)
                            .ToList()
                        ?? new List<long>(0);

                    var currentDirectoriesTypes = item.ExternalLinkRuleDirectory
                        ?? new List<ExternalLinkRuleDirectory>(0);

                    // A rule matches only if the user shares at least one role id with it. Users
                    // or rules without roles never match.
                    var isCheckIsSuccess = roleIds
                        .Join(currentRoles, x => x, y => y, (x, y) => x)
                        .FastAny();

                    if (!isCheckIsSuccess) continue;

                    // A rule with no directory types applies to every type. More than one matching
                    // rule calls SetSettingsForChildren again for the same directory.
                    if (!currentDirectoriesTypes.FastAny()
                        || currentDirectoriesTypes.Contains(MapDirectoryType(type)))
                    {
                        SetSettingsForChildren(directory, true);
                    }
                }
            });
        }

        // Runs on every path past the empty check, whether or not any rule matched.
        SetSettingsForDocuments(directories);
    }

    /// <summary>
    /// Disk, Flat and Client map to their link-rule counterparts, and any other type, including
    /// unnamed values, maps to Own.
    /// </summary>
    private static ExternalLinkRuleDirectory MapDirectoryType(DirectoryType type)
    {
        return type switch
        {
            DirectoryType.Disk => ExternalLinkRuleDirectory.Drive,
            DirectoryType.Flat => ExternalLinkRuleDirectory.Flat,
            DirectoryType.Client => ExternalLinkRuleDirectory.Client,
            _ => ExternalLinkRuleDirectory.Own
        };
    }

    /// <summary>
    /// Checks are tried in a fixed order: user rights at the requested level, then user
    /// InheritedRead, then link rights at the requested level, then link InheritedRead. The first
    /// success decides the result, so callers may get InheritedRead back instead of the level they
    /// asked for.
    /// </summary>
    private AccessType CheckDirectoryRights(DocumentDirectoryRequest request, DocumentDirectory? directory, AccessType accessType)
    {
        if (directory == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, "Directory can not be null");
        }

        if (request.User == null ||
            !HasRightsToDirectory(directory, request.User, accessType, null))
        {
            if (request.User != null &&
                HasRightsToDirectory(directory, request.User, AccessType.InheritedRead, null))
            {
                accessType = AccessType.InheritedRead;
            }
            else if (request.AccessByLink is null ||
                     !HasRightToDirectory(request.AccessByLink,
                         directory.Id, accessType))
            {
                if (request.AccessByLink is not null &&
                    HasRightToDirectory(request.AccessByLink,
                        directory.Id, AccessType.InheritedRead))
                {
                    accessType = AccessType.InheritedRead;
                }
                else
                {
                    // Raised only after both the user and the link fail at the requested level and
                    // at InheritedRead, or when neither is present.
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access rights to directory: {directory.Id}");
                }
            }
        }

        return accessType;
    }
}
