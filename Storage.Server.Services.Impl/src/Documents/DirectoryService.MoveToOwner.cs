/*
 * Hands a directory tree over to a new owner and prepares external-link flags and previews for
 * directory and document models. MoveDirectoryToOwnerRecurse walks the tree depth-first. It checks
 * delete rights on each directory, moves the subdirectories first, then the documents and their
 * file versions, and saves the directory itself last. The SetSettings helpers push an
 * IsEnabledExternalLinks value down a model tree and copy each directory's flag onto its
 * documents. ApplyExternalLinksSettings looks the flags up per directory id instead.
 * GenerateFilePreview publishes a preview request on the bus, and Dispose releases the permissions
 * cache.
 */
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Settings;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Messages;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DirectoryService : IDirectoryService, IDisposable
    {
        /// <summary>
        /// Returns false as soon as any directory in the tree lacks Delete rights for the user.
        /// Subdirectories that were moved before that point keep their new owner. Only the outer
        /// call passes a parentId; nested calls pass null.
        /// </summary>
        private bool MoveDirectoryToOwnerRecurse(DocumentDirectory directory, User user, User owner, long? parentId, string name)
        {
            if (!HasRightsToDirectory(directory, user, AccessType.Delete))
            {
                return false;
            }

            var innerDirectories = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
            {
                OnlyChildren = true,
                Ids = new[] { directory.Id }
            });
            foreach (var innerDirectory in innerDirectories)
            {
                // Subdirectories get a null parentId, so they keep their own name and parent and
                // only their ownership and customer change.
                if (!MoveDirectoryToOwnerRecurse(innerDirectory, user, owner, null, string.Empty))
                {
                    return false;
                }
            }

            var documents = _documentRepository.GetDocuments(new GetDocument { DirectoryId = directory.Id }).Result.ToList();
            if (documents.FastAny())
            {
                var versions = new List<FileEntity>();
                // Each document and every stored file version of it get the new owner id. The
                // versions are gathered so both sets are saved in one call each.
                documents.ForEach(x =>
                {
                    x.OwnerId = owner.Id;
                    var childVersions = _fileRepository.GetByDocument(x.Id).ToList();
                    childVersions.ForEach(y => { y.OwnerId = owner.Id; });
                    versions.AddRange(childVersions);
                });
                _documentRepository.Save(documents);
                _fileRepository.Save(versions);
            }

            directory.OwnerId = owner.Id;
            directory.AuthorId = directory.AuthorId;
            directory.CustomerId = owner.CustomerId;
            // Applies only to the directory the move started from. It is renamed and reparented,
            // its source parent becomes the same id, and its hash, type and pattern are reset.
            if (parentId.HasValue)
            {
                directory.Name = name;
                directory.Hash = string.Empty;
                directory.Type = DirectoryType.Default;
                directory.PatternId = null;
                directory.ParentId = parentId;
                directory.SourceParentId = parentId;
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Try to change owner {DirectoryId};Name:{DirectoryName};parentId:{ParentId};Hash:{DirectoryHash};OwnerId:{DirectoryOwnerId}",
                    directory.Id,
                    directory.Name,
                    parentId,
                    directory.Hash,
                    directory.OwnerId);
            }
            
            // Runs after children and documents are saved, so a directory is written only once
            // everything beneath it has been moved.
            _documentDirectoryRepository.ChangeOwner(directory);
            return true;
        }

        /// <summary>
        /// Sets the same flag on the model and all its descendants. A null model ends that branch.
        /// </summary>
        private static void SetSettingsForChildren(DocumentDirectoryDataModel model, bool isEnabledExternalLinks)
        {
            if (model == null)
            {
                return;
            }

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
            if (!directories.FastAny())
            {
                return;
            }

            foreach (var child in directories)
            {
                SetSettingsForDocuments(child);
            }
        }

        /// <summary>
        /// Copies the directory's own flag, whatever it currently holds, to its documents, then
        /// recurses into its children.
        /// </summary>
        private static void SetSettingsForDocuments(DocumentDirectoryDataModel directory)
        {
            if (directory == null)
            {
                return;
            }

            if (directory.Documents.FastAny())
            {
                foreach (var documentDataModel in directory.Documents)
                {
                    documentDataModel.IsEnabledExternalLinks = directory.IsEnabledExternalLinks;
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

        /// <summary>
        /// If directory entities are given, they are mapped and used for the lookup. Otherwise the
        /// distinct directory ids of the documents are used, so documents in directories 5, 5 and 7
        /// query [5, 7]. A document whose directory has no entry keeps its current flag.
        /// </summary>
        private void ApplyExternalLinksSettings(ICollection<DocumentDataModel> documents, User currentUser, List<DocumentDirectory> directories)
        {
            if (!documents.FastAny())
            {
                return;
            }

            Dictionary<long, bool> roots;
            if(directories.FastAny())
            {
                roots = GetExternalLinksSettings(directories.Select(x => x.Map(currentUser)).ToList(), currentUser);
            }
            else
            {
                var directoryIds = documents.Select(x => x.DirectoryId).Distinct().ToList();
                roots = GetExternalLinksSettings(directoryIds, currentUser);
            }

            if (!roots.Any())
            {
                return;
            }

            foreach (var documentDataModel in documents)
            {
                if (roots.TryGetValue(documentDataModel.DirectoryId, out var isEnabled))
                {
                    documentDataModel.IsEnabledExternalLinks = isEnabled;
                }
            }
        }

        private void GenerateFilePreview(
            List<long> items,
            Contracts.Models.User user)
        {
            // The entity ids are sent as directories with a fixed 230 by 130 size, and a null user
            // leaves UserId null.
            _singleRmqBus.Publish(new FileToCheckPreviewMessage
            {
                EntityIds = items,
                EntityType = EntityTypes.Directory,
                UserId = user?.Id,
                Height = 130,
                Width = 230
            });
        }

        public void Dispose()
        {
            // The permissions cache may be absent, in which case nothing is disposed.
            _cachePermissions?.Dispose();
        }
    }
}
