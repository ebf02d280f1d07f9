/*
 * Shares access rights with users and roles across the child directories of the shared items. When
 * the granted level lacks write access, it also publishes events that end editing sessions. Handle
 * expands the message ids through GetRecursive, keeps only the user and role ids that exist in
 * their repositories, and passes the resulting directory ids to the access rights service.
 * PublishDocumentAccessChanges reuses those ids to find documents in child directories and emits a
 * Revoked message for each document that an affected user cannot write. Errors in Handle are
 * logged and rethrown, while publish errors are logged and swallowed.
 */
using System.Diagnostics;

using Bsa.Msa.RabbitMq.Core.Interfaces;

using Microsoft.Extensions.Logging;

using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Receipts;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;

namespace Storage.Server.Processing.Handlers;

/// <summary>
/// shareAccessRights
/// </summary>
public sealed class ShareAccessRightsMessageHandler(
    IDirectoryService directoryService,
    IDirectoryHierarchyRepository directoryHierarchyRepository,
    IAccessRightsService accessRightsService,
    IRoleRepository roleRepository,
    IUserRepository userRepository,
    IDocumentRepository documentRepository,
    IDocumentService documentService,
    ISingleRmqBus singleRmqBus,
    ILogger<ShareAccessRightsMessageHandler> logger
    )
    : Bsa.Msa.Common.Services.MessageHandling.IMessageHandler<ShareAccessRightsMessage>
{
    private readonly ILogger _logger = logger;

    public void Handle(ShareAccessRightsMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        try
        {
            _logger.LogInformation("Start share accessRights to users");
            var user = message.User;
            var entityType = message.EntityType;
            var userIds = message.UserIds?.ToList();
            var type = message.Type;

            // For Directory shares this gives the accessible child directories, and for other
            // types an empty list; the same list is both the target of the grant and the input for
            // the revocation events.
            var ids = GetRecursive(entityType, user, type, message.Ids);

            if (userIds.FastAny())
            {
                userIds = userIds.Distinct()
                    .ToList();
                // User ids that the repository does not return are dropped, so rights are added
                // only for existing users.
                userIds = userRepository.GetByIds(userIds).Select(x => x.Id).ToList();
                accessRightsService.AddUsers(ids, userIds, entityType, type, user.Id);
            }

            if (message.RoleIds.FastAny())
            {
                // In the same way, only role ids that the repository returns receive rights.
                var roleIds = roleRepository.Get(message.RoleIds).Select(x => x.Id).ToList();
                accessRightsService.AddRoles(ids, roleIds, entityType, type, user.Id);
            }

            // When the granted type does not include Write, as judged by HasRights, editing
            // sessions on the affected documents get revocation events.
            if (!type.HasRights(AccessType.Write))
            {
                PublishDocumentAccessChanges(message, ids);
            }

            _logger.LogInformation("End share accessRights to users");
        }
        catch(Exception e)
        {
            _logger.LogError(e, "{EMessage}", e.Message);
            throw;
        }
    }

    private void PublishDocumentAccessChanges(ShareAccessRightsMessage message,
        IReadOnlyCollection<long> directoryIds)
    {
        // Only directory shares with at least one expanded id go on.
        if (message.EntityType != Contracts.EntityTypes.Directory || !directoryIds.FastAny())
        {
            return;
        }

        var rootDirectoryIds = message.Ids?.ToHashSet()
                               ?? new HashSet<long>();
        // The message's own root ids are excluded, so only descendant directories count; for
        // example roots {1} with expanded {1, 4, 9} give children [4, 9].
        var childDirectoryIds = directoryIds.Where(x => !rootDirectoryIds.Contains(x))
            .Distinct()
            .ToList();

        if (!childDirectoryIds.FastAny())
        {
            return;
        }

        // Non-positive user ids are ignored and role members are added, then duplicates are
        // removed, so a user reached both directly and through a role gets one set of events.
        var userIds = message.UserIds?.Where(x => x > 0)
            .ToList() ?? [];
        if (message.RoleIds.FastAny())
        {
            userIds.AddRange(roleRepository.GetUserIds(message.RoleIds));
        }

        userIds = userIds.Distinct()
            .ToList();
        if (!userIds.FastAny())
        {
            return;
        }

        var documentIds = childDirectoryIds.SelectMany(x => documentRepository.GetShort(x))
            .Select(x => x.Id)
            .Distinct()
            .ToList();
        if (!documentIds.FastAny())
        {
            return;
        }

        var correlationId = message.CorrelationId;
        // The correlation id falls back to the current Activity trace id and then to a new GUID in
        // N format (32 hex digits, no hyphens), so every event carries one.
        if (string.IsNullOrWhiteSpace(correlationId))
        {
            correlationId = Activity.Current?.TraceId.ToString();
            if (string.IsNullOrWhiteSpace(correlationId))
            {
                correlationId = Guid.NewGuid()
                    .ToString("N");
            }
        }

        foreach (var user in userRepository.GetByIds(userIds)
                     .Where(x => x is not null)
                     .ToList())
        {
            // Documents the user can still write are skipped; for example documents [10, 11, 12]
            // with write access on 11 give Revoked events for 10 and 12.
            var editableDocumentIds = documentService.HasRightsToDocuments(user, AccessType.Write, documentIds)
                .ToHashSet();
            foreach (var documentId in documentIds)
            {
                if (editableDocumentIds.Contains(documentId))
                {
                    continue;
                }

                var changedMessage = new DocumentAccessChangedMessage
                {
                    DocumentId = documentId,
                    UserId = user.Id,
                    ChangeType = DocumentAccessChangeType.Revoked,
                    CorrelationId = correlationId
                };

                // Each publish is isolated: a failure is logged and the loop continues, so one
                // failed event neither stops the rest nor fails the share that was already
                // applied.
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

                    singleRmqBus.Publish(changedMessage);
                }
                catch (Exception e)
                {
                    _logger.LogError(e,
                        "Ошибка публикации события прерывания редакторской сессии после рекурсивного изменения прав. DocumentId={DocumentId}; UserId={UserId}; CorrelationId={CorrelationId}",
                        documentId,
                        user.Id,
                        correlationId);
                }
            }
        }
    }

    private List<long> GetRecursive(Contracts.EntityTypes entityType, Contracts.Models.User user, AccessType type,
        List<long> ids)
    {
        // Only Directory adds ids; Project and any other entity type return an empty list.
        List<long> rs = new List<long>();
        switch (entityType)
        {
            case Contracts.EntityTypes.Project:
                break;
            case Contracts.EntityTypes.Directory:

                var childrenDirectoryIds = directoryHierarchyRepository.GetChildren(ids);
                foreach (var childId in childrenDirectoryIds)
                {
                    // Child directories where the sharing user lacks the requested type of rights
                    // are left out, so rights are granted only where that user holds them.
                    if (directoryService.HasRightsToDirectory(childId, user, type))
                    {
                        rs.Add(childId);
                    }
                }

                rs = rs.Distinct().ToList();
                break;
        }
        return rs;
    }
}
