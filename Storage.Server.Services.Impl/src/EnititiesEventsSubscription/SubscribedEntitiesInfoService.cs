/*
 * Builds current info records for subscribed documents and folders from a list of entity
 * references. GetEntitiesInfo deduplicates the requested keys, splits the ids by type and loads
 * each type with one repository call. FillAuthorNames then resolves owner names with one more call
 * and writes them into the same record objects. The result holds one record per distinct key, in
 * first-seen order. Keys that were not found come back as bare records carrying only id and type.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.EnititiesEventsSubscription.Dtos;
using Storage.Server.Contracts.EnititiesEventsSubscription.Services;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Services.Impl.EnititiesEventsSubscription;

/// <summary>
/// Актуальная информация о сущностях подписки из основных справочников документов и папок,
/// включая признак доступности.
/// </summary>
public sealed class SubscribedEntitiesInfoService : ISubscribedEntitiesInfoService
{
    private readonly IDocumentRepository _documentRepository;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IUserRepository _userRepository;

    public SubscribedEntitiesInfoService(IDocumentRepository documentRepository, IDocumentDirectoryRepository documentDirectoryRepository, IUserRepository userRepository)
    {
        _documentRepository = documentRepository;
        _documentDirectoryRepository = documentDirectoryRepository;
        _userRepository = userRepository;
    }

    /// <summary>
    /// A null input and null elements are skipped, and duplicates collapse. For [(5, Document),
    /// null, (5, Document), (7, Directory)] the keys are [(5, Document), (7, Directory)], and the
    /// output has exactly these two entries in this order.
    /// </summary>
    public ICollection<SubscribedEntityInfoDto> GetEntitiesInfo(ICollection<SubscribedEntityDto> entities)
    {
        var keys = (entities ?? Array.Empty<SubscribedEntityDto>())
            .Where(entity => entity != null)
            .Select(entity => (entity.EntityId, entity.EntityType))
            .Distinct()
            .ToList();
        // Returning here avoids any repository call when nothing valid was requested.
        if (keys.Count == 0)
        {
            return new List<SubscribedEntityInfoDto>();
        }
        var fileIds = keys
            .Where(key => key.EntityType == EntityTypes.Document)
            .Select(key => key.EntityId)
            .ToList();
        var folderIds = keys
            .Where(key => key.EntityType == EntityTypes.Directory)
            .Select(key => key.EntityId)
            .ToList();
        // Grouping by Id keeps only the first row when the repository returns an id more than
        // once, so ToDictionary cannot throw on a duplicate key. A missing Timestamp makes
        // ModifiedAt fall back to the creation date.
        var documents = fileIds.Count == 0
            ? new Dictionary<long, SubscribedEntityInfoDto>()
            : _documentRepository
                .GetShort(fileIds)
                .GroupBy(document => document.Id)
                .ToDictionary(group => group.Key, group =>
                {
                    var document = group.First();
                    return new SubscribedEntityInfoDto
                    {
                        EntityId = document.Id,
                        EntityType = EntityTypes.Document,
                        Name = document.Name,
                        MimeType = document.MimeType,
                        Size = document.Size,
                        CreatedAt = document.Date,
                        ModifiedAt = document.Timestamp ?? document.Date,
                        AuthorId = document.OwnerId,
                        IsAvailable = true
                    };
                });
        // Folders flagged IsDeleted are dropped before mapping, so they fall into the not-found
        // branch below. Here the creation date falls back to Timestamp when Date is missing.
        var directories = folderIds.Count == 0
            ? new Dictionary<long, SubscribedEntityInfoDto>()
            : _documentDirectoryRepository
                .GetByIds(folderIds)
                .Where(directory => !directory.IsDeleted)
                .GroupBy(directory => directory.Id)
                .ToDictionary(group => group.Key, group =>
                {
                    var directory = group.First();
                    return new SubscribedEntityInfoDto
                    {
                        EntityId = directory.Id,
                        EntityType = EntityTypes.Directory,
                        Name = directory.Name,
                        Size = directory.Size,
                        CreatedAt = directory.Date ?? directory.Timestamp,
                        ModifiedAt = directory.Timestamp,
                        AuthorId = directory.OwnerId,
                        IsAvailable = true
                    };
                });
        // The records are reference objects shared with both dictionaries, so author names set
        // here show up in the returned results.
        FillAuthorNames(documents.Values.Concat(directories.Values).ToList());
        // The dictionary is picked by the key's type. The projection follows the deduplicated
        // keys, so the output order matches first appearance in the input rather than repository
        // order.
        return keys
            .Select(key =>
                (key.EntityType == EntityTypes.Directory ? directories : documents).TryGetValue(key.EntityId, out var info)
                    ? info
                    // Сущность не найдена в справочнике — недоступна для подписки (например, удалённый документ)
                    : new SubscribedEntityInfoDto { EntityId = key.EntityId, EntityType = key.EntityType })
            .ToList();
    }

    /// <summary>
    /// Loads all distinct owners in one call and sets AuthorName to the contact's full name, or to
    /// the login when the full name is blank or whitespace. Items without an author, or whose owner
    /// is not returned, keep AuthorName untouched.
    /// </summary>
    private void FillAuthorNames(ICollection<SubscribedEntityInfoDto> items)
    {
        var ownerIds = items
            .Where(item => item.AuthorId.HasValue)
            .Select(item => item.AuthorId!.Value)
            .Distinct()
            .ToList();
        if (ownerIds.Count == 0)
        {
            return;
        }
        var owners = _userRepository
            .GetByIdsWithoutRoles(ownerIds)
            .GroupBy(user => user.Id)
            .ToDictionary(group => group.Key, group =>
            {
                var user = group.First();
                var fullName = user.Contact.GetFullName();
                return string.IsNullOrWhiteSpace(fullName) ? user.Login : fullName;
            });
        foreach (var item in items)
        {
            if (item.AuthorId.HasValue && owners.TryGetValue(item.AuthorId.Value, out var owner))
            {
                item.AuthorName = owner;
            }
        }
    }
}
