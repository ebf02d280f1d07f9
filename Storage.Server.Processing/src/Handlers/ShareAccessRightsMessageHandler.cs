/*
 * Grants an access level on documents or directories to users and roles. For recursive directory
 * grants that lack write rights, it also announces revoked editor access. Handle first uses
 * GetRecursive to collect child directories of the shared ids on which the sharing user holds the
 * given type. It then grants that type to the existing users and roles on those ids. For directory
 * grants without Write, PublishDocumentAccessChanges expands roles to users and finds the
 * documents in the child directories. It publishes a revoked event for each user and document
 * where the user lacks write rights. Errors in Handle are logged and rethrown; a failed single
 * publish is only logged.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;

namespace Storage.Server.Processing.Handlers
{
    /// <inheritdoc />
    public sealed class ShareAccessRightsMessageHandler : IMessageHandler<ShareAccessRightsMessage>
    {
        private readonly IDirectoryService _directoryService;
        private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
        private readonly ILogger _logger;
        private readonly IAccessRightsService _accessRightsService;
        private readonly IRoleRepository _roleRepository;
        private readonly IUserRepository _userRepository;
        private readonly IDocumentRepository _documentRepository;
        private readonly IDocumentService _documentService;
        private readonly ISingleRmqBus _singleRmqBus;

        public ShareAccessRightsMessageHandler(
            IDirectoryService directoryService,
            IDirectoryHierarchyRepository directoryHierarchyRepository,
            IAccessRightsService accessRightsService,
            IRoleRepository roleRepository,
            IUserRepository userRepository,
            IDocumentRepository documentRepository,
            IDocumentService documentService,
            ISingleRmqBus singleRmqBus,
            ILogger<ShareAccessRightsMessageHandler> logger)
        {
            _directoryService = directoryService;
            _directoryHierarchyRepository = directoryHierarchyRepository;
            _accessRightsService = accessRightsService;
            _roleRepository = roleRepository;
            _userRepository = userRepository;
            _documentRepository = documentRepository;
            _documentService = documentService;
            _singleRmqBus = singleRmqBus;
            _logger = logger;
        }

        /// <inheritdoc />
        public void Handle(ShareAccessRightsMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, $"{nameof(message)}");
            try
            {
                _logger.LogInformation("Start share accessRights to users");
                var user = message.User;

                var entityType = message.EntityType;
                // A null UserIds leaves users null.
                var users = message.UserIds?.ToList();
                var type = message.Type;

                // A document share gives an empty list here. A directory share gives the permitted
                // children, and users and roles are granted on exactly those ids.
                var recursiveIds = GetRecursive(entityType, user, type, message.Ids);
                if (users.FastAny())
                {
                    // Ids are deduplicated, then reduced to those the repository returns, so
                    // unknown user ids are dropped before granting.
                    users = users.Distinct().ToList();
                    users = _userRepository.GetByIds(users).Select(x => x.Id).ToList();
                    _accessRightsService.AddUsers(recursiveIds, users, entityType, type, user.Id);
                }

                if (message.RoleIds.FastAny())
                {
                    // Role ids are resolved the same way, so only roles found in the repository
                    // are granted.
                    var roles = _roleRepository.Get(message.RoleIds).Select(x => x.Id).ToList();
                    _accessRightsService.AddRoles(recursiveIds, roles, entityType, type, user.Id);
                }

                // Runs only when HasRights reports that the granted type does not include Write. A
                // grant that includes Write never triggers revocation events.
                if (!type.HasRights(AccessType.Write))
                {
                    PublishDocumentAccessChanges(message, recursiveIds);
                }

                _logger.LogInformation("End share accessRights to users");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{EMessage}", e.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns early at each stage that leaves nothing to do: a non-directory share, no child
        /// ids, no changed directories, no users, or no documents.
        /// </summary>
        private void PublishDocumentAccessChanges(ShareAccessRightsMessage message, IReadOnlyCollection<long> directoryIds)
        {
            if (message.EntityType != EntityTypes.Directory || !directoryIds.FastAny())
            {
                return;
            }

            // Null Ids become an empty set, so the filter below keeps every child.
            var rootDirectoryIds = message.Ids?.ToHashSet() ?? new HashSet<long>();

            // Directories named directly in the message are excluded, so only descendants drive
            // events. For example, Ids {1} with children [1, 2, 3] leaves [2, 3].
            var changedDirectoryIds = directoryIds
                .Where(x => !rootDirectoryIds.Contains(x))
                .Distinct()
                .ToList();

            if (!changedDirectoryIds.FastAny())
            {
                return;
            }

            // Non-positive user ids are dropped. Building a new list means the AddRange below does
            // not alter the message's own list.
            var userIds = (message.UserIds ?? new List<long>())
                .Where(x => x > 0)
                .ToList();

            if (message.RoleIds.FastAny())
            {
                // Members of the shared roles join the direct users. The deduplication that
                // follows merges users reached both ways.
                userIds.AddRange(_roleRepository.GetUserIds(message.RoleIds));
            }

            userIds = userIds.Distinct().ToList();
            if (!userIds.FastAny())
            {
                return;
            }

            // Documents are collected from each changed directory with GetShort and deduplicated
            // across directories.
            var documentIds = changedDirectoryIds
                .SelectMany(directoryId => _documentRepository.GetShort(directoryId))
                .Select(x => x.Id)
                .Distinct()
                .ToList();

            if (!documentIds.FastAny())
            {
                return;
            }

            // The correlation id is chosen in this order: the message's own value, then the
            // current Activity trace id, then a new GUID in "N" format (32 hex digits, no
            // hyphens). Every event from this call shares the same id.
            var correlationId = message.CorrelationId;
            if (string.IsNullOrWhiteSpace(correlationId))
            {
                correlationId = Activity.Current?.TraceId.ToString();
                if (string.IsNullOrWhiteSpace(correlationId))
                {
                    correlationId = Guid.NewGuid().ToString("N");
                }
            }

            // Null entries returned by the repository are skipped, so users that are not found
            // produce no events.
            foreach (var user in _userRepository.GetByIds(userIds).Where(x => x != null).ToList())
            {
                // Write rights are checked once per user for all the documents together. The
                // result is turned into a set for the per-document lookups.
                var hasWriteRights = _documentService.HasRightsToDocuments(user, AccessType.Write, documentIds).ToHashSet();

                foreach (var documentId in documentIds)
                {
                    // No event is published for a document on which the user still has write
                    // rights.
                    if (hasWriteRights.Contains(documentId))
                    {
                        continue;
                    }

                    var documentMessage = new DocumentAccessChangedMessage
                    {
                        DocumentId = documentId,
                        UserId = user.Id,
                        ChangeType = DocumentAccessChangeType.Revoked,
                        CorrelationId = correlationId,
                    };

                    // Each publish is wrapped separately, so one failure is logged and the loop
                    // continues. The rights granted in Handle are kept either way.
                    try
                    {
                        if (_logger.IsEnabled(LogLevel.Information))
                        {
                            _logger.LogInformation(
                                "Публикация события прерывания редакторской сессии после рекурсивного изменения прав. DocumentId={DocumentId}; UserId={UserId}; CorrelationId={CorrelationId}",
                                documentId,
                                user.Id,
                                correlationId);
                        }

                        _singleRmqBus.Publish(documentMessage);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(
                            e,
                            "Ошибка публикации события прерывания редакторской сессии после рекурсивного изменения прав. DocumentId={DocumentId}; UserId={UserId}; CorrelationId={CorrelationId}",
                            documentId,
                            user.Id,
                            correlationId);
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty list for documents and for any entity type not listed. For directories,
        /// it returns the distinct children of all given ids on which the user holds the requested
        /// type.
        /// </summary>
        private List<long> GetRecursive(EntityTypes entityType, User user, AccessType type, List<long> ids)
        {
            var result = new List<long>();
            switch (entityType)
            {
                case EntityTypes.Document:
                    break;
                case EntityTypes.Directory:
                {
                    var children = _directoryHierarchyRepository.GetChildren(ids);
                    foreach (var child in children)
                    {
                        if (!_directoryService.HasRightsToDirectory(child, user, type))
                        {
                            continue;
                        }

                        result.Add(child);
                    }

                    // Children of several ids can overlap, so duplicates are removed before the
                    // list is returned.
                    result = result.Distinct().ToList();
                    break;
                }
            }

            return result;
        }
    }
}
