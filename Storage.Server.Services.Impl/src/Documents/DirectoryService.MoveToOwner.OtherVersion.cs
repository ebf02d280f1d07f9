/*
 * Decides which directories a user may reach and at what access level, and moves a directory tree
 * to a new owner. HasRightsToDirectory settles most directories from ownership, customer match,
 * directory type flags and admin roles, and sends only the remaining ones to the access-rights
 * service in one batched query. GetRightsToDirectory returns the single strongest right a user
 * holds on one directory. MoveDirectoryToOwner checks Edit rights, then walks the tree
 * depth-first, reassigning children, documents, their file versions and finally each directory.
 * Static helpers push the external-links flag down directory and document models, and preview
 * generation is requested over the message bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using HtmlToOpenXml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Exceptions;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Diff;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Common;
using Storage.Server.Services.Impl.Files;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Users;
using String = System.String;
using Role = Storage.Server.Contracts.Models.Role;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DirectoryService : IDirectoryService
    {
        public List<DocumentDirectory> HasRightsToDirectory(List<DocumentDirectory> directories, User user, AccessType type)
        {
            // A null user gets an empty list and no rights lookup is made.
            if (user == null)
                return new List<DocumentDirectory>(0);

            // For the access types ShouldBypassRightsCache selects, the user is reloaded so roles
            // are current; if the reload returns null, the passed user is kept.
            if (ShouldBypassRightsCache(type))
                user = _userService.Get(user.Id, false) ?? user;

            // Directories granted in the loop are added in input order, and rights-checked ones
            // are appended afterwards, so for input [A(checked), B(owned)] the result is [B, A].
            var result = new List<DocumentDirectory>(directories.Count);
            var directoriesForGetRights = new List<DocumentDirectory>(directories.Count);
            foreach (var directory in directories)
            {
                // Null entries are skipped and never appear in the result.
                if (directory == null)
                    continue;

                if (directory.OwnerId == user.Id)
                {
                    result.Add(directory);
                    continue;
                }

                // Common directories of the user's own customer are visible for the default access
                // type only, and only when the user holds no External role.
                if (directory.Type.HasFlag(DirectoryType.Common) &&
                    user.CustomerId == directory.CustomerId &&
                    type == default(AccessType) &&
                    user.Roles.All(x => x.Type != RoleType.External))
                {
                    result.Add(directory);
                    continue;
                }

                // Super admins reach any Common directory, and customer admins reach every
                // directory of that customer whatever access type is asked for.
                if ((directory.Type.HasFlag(DirectoryType.Common) && user.IsSuperAdmin()) ||
                    _customersService.IsAdmin(user.Roles, directory.CustomerId))
                {
                    result.Add(directory);
                    continue;
                }

                // A Shared directory of the user's customer is decided here and never reaches the
                // rights service, so a refusal is final. It is refused for Relink or when every
                // role is External; a user with no roles at all also counts as all-External,
                // because All is true on an empty list.
                if (directory.Type.HasFlag(DirectoryType.Shared) && user.CustomerId == directory.CustomerId)
                {
                    if (!user.Roles.All(x => x.Type == RoleType.External) && AccessType.Relink != type)
                        result.Add(directory);

                    continue;
                }

                // Read-only directories are granted to admins of the directory's customer.
                if (IsAdmin(user, directory.CustomerId) && directory.Type.HasFlag(DirectoryType.ReadOnly))
                {
                    result.Add(directory);
                    continue;
                }

                directoriesForGetRights.Add(directory);
            }

            if (directoriesForGetRights.FastAny())
            {
                // One call covers all leftover directories; the returned ids are the ones granted.
                var ids = _accessRightsService.HasRights(directoriesForGetRights.Select(x => x.Id).ToList(), user, EntityTypes.Directory, type);
                foreach (var directory in directoriesForGetRights)
                {
                    if (ids.Contains(directory.Id))
                        result.Add(directory);
                }
            }

            return result;
        }

        public AccessType GetRightsToDirectory(long id, User user)
        {
            // An unknown id yields null here, which the overload below turns into None.
            var directory = GetLocalDir(id);
            return GetRightsToDirectory(directory, user);
        }

        public AccessType GetRightsToDirectory(DocumentDirectory directory, User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            if (directory == null)
                return AccessType.None;

            // Customer admins and the owner both get Admin without consulting stored rights.
            if (IsAdmin(user, directory.CustomerId)) return AccessType.Admin;

            if (directory.OwnerId == user.Id)
                return AccessType.Admin;

            // The task is waited on synchronously; the right with the largest AccessType value
            // wins, and no stored rights give None.
            var rights = _accessRightsService.GetRightsAsync(new() { directory.Id }, user, EntityTypes.Directory);
            var accessRight = rights.Result.Values.OrderByDescending(x => x.Type).FirstOrDefault();
            return accessRight is { Type: var type }
                ? type
                : AccessType.None;
        }

        public DocumentDirectory GetLocalDir(long directoryId) =>
            _documentDirectoryRepository.Get(new List<long> { directoryId }).FirstOrDefault();

        public bool MoveDirectoryToOwner(long id, User user, string name, long parentId, User owner)
        {
            ArgumentNullException.ThrowIfNull(owner, nameof(owner));
            if (!HasRightsToDirectory(id, user, AccessType.Edit))
                return false;

            var data = GetLocalDir(id);
            // Only the top directory receives the new parent and name; descendants are passed a
            // null parent so they keep their place under it.
            if (!MoveDirectoryToOwnerRecurse(data, user, owner, parentId, name))
                return false;

            return true;
        }

        public DocumentDirectoryDataModel GetCommonTypeDirectory(long customerId)
        {
            // The per-customer common roots are filled by InitRoots before lookup; a customer
            // without one gets null.
            InitRoots();
            if (_commonRoots.TryGetValue(customerId, out var common))
                return common.Map();
            return null;
        }

        public DocumentDirectory GetRoot(long id) => _documentDirectoryRepository.GetRoot(id);

        private bool MoveDirectoryToOwnerRecurse(DocumentDirectory directory, User user, User owner, long? parentId, string name)
        {
            // Every directory in the tree is checked again for Edit, so one uneditable subtree
            // makes the whole move return false, leaving already-processed parts saved.
            if (!HasRightsToDirectory(directory, user, AccessType.Edit))
                return false;

            // Children are handled before this directory's documents and the directory itself, so
            // the deepest levels change owner first.
            foreach (var child in _documentDirectoryRepository.Get(
                         new GetDocumentDirectory
                         {
                             OnlyChildren = true,
                             Ids = new [] { directory.Id },
                         }))
            {
                if (!MoveDirectoryToOwnerRecurse(child, user, owner, null, string.Empty))
                    return false;
            }

            // Documents and all their file versions are re-owned in memory, then saved in two
            // batches.
            var documents = _documentRepository.Get(new GetDocument { DirectoryId = directory.Id });
            if (documents.FastAny())
            {
                var versions = new List<FileEntity>();
                documents.ForEach(x =>
                {
                    x.OwnerId = owner.Id;
                    if (x.Versions.FastAny())
                    {
                        x.Versions.ForEach(file =>
                        {
                            file.OwnerId = owner.Id;
                        });
                        versions.AddRange(x.Versions);
                    }
                });
                _documentRepository.Save(documents);
                _fileRepository.Save(versions);
            }

            directory.OwnerId = owner.Id;
            directory.AuthorId = directory.AuthorId;
            // The directory moves to the new owner's customer, so customer-based checks above
            // follow the new owner.
            directory.CustomerId = owner.CustomerId;
            // Only the top of the moved tree is renamed and re-parented; its hash is emptied,
            // pattern detached and type flags cleared, so Common, Shared and ReadOnly grants no
            // longer apply to it.
            if (parentId.HasValue)
            {
                directory.Name = name;
                directory.Hash = string.Empty;
                directory.Type = 0;
                directory.PatternId = null;
                directory.ParentId = parentId;
                directory.SourceParentId = parentId;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Try to change owner {DirectoryId};Name:{DirectoryName};parentId:{ParentId};Hash:{DirectoryHash};OwnerId:{DirectoryOwnerId}",
                    directory.Id, directory.Name, parentId, directory.Hash, directory.OwnerId);
            }

            // Persists the owner change for this directory after its contents are saved.
            _documentDirectoryRepository.ChangeOwner(directory);

            return true;
        }

        /// <summary>
        /// Sets the same flag on the model and every descendant, stopping at null models.
        /// </summary>
        private static void SetSettingsForChildren(DocumentDirectoryDataModel model, bool isEnabledExternalLinks)
        {
            if (model == null)
                return;

            model.IsEnabledExternalLinks = isEnabledExternalLinks;
            if (model.Children.FastAny())
            {
                foreach (var child in model.Children)
                {
                    SetSettingsForChildren(child, isEnabledExternalLinks);
                }
            }
        }

        private static void SetSettingsForDocuments(ICollection<DocumentDirectoryDataModel> directories)
        {
            if (!directories.FastAny()) return;

            foreach (var directory in directories)
            {
                SetSettingsForDocuments(directory);
            }
        }

        /// <summary>
        /// Each document copies the flag of its containing directory model, recursing through all
        /// child directories.
        /// </summary>
        private static void SetSettingsForDocuments(DocumentDirectoryDataModel directory)
        {
            if (directory == null) return;

            if (directory.Documents.FastAny())
            {
                foreach (var t in directory.Documents)
                {
                    t.IsEnabledExternalLinks = directory.IsEnabledExternalLinks;
                }
            }

            if (directory.Children.FastAny())
            {
                foreach (var child in directory.Children)
                {
                    SetSettingsForDocuments(child);
                }
            }
        }

        private void ApplyExternalLinksSettings(ICollection<DocumentDataModel> documents, User currentUser)
        {
            if (!documents.FastAny()) return;

            // Settings are fetched once per distinct directory; documents whose directory has no
            // entry keep their current value.
            var directoryIds = documents.Select(x => x.DirectoryId).Distinct().ToList();
            var directoriesWithSettings = GetExternalLinksSettings(directoryIds, currentUser);
            if (!directoriesWithSettings.FastAny()) return;

            foreach (var document in documents)
            {
                if (directoriesWithSettings.TryGetValue(document.DirectoryId, out var isEnabled))
                {
                    document.IsEnabledExternalLinks = isEnabled;
                }
            }
        }

        /// <summary>
        /// Requests previews at a fixed 230 by 130 size; UserId is null when no user is given.
        /// </summary>
        private void GenerateFilePreview(List<long> items, User user) =>
            _singleRmqBus.Publish(new FileToCheckPreviewMessage
            {
                EntityIds = items,
                EntityType = EntityTypes.Document,
                UserId = user?.Id,
                Height = 130,
                Width = 230,
            });
    }
}
