using System.Globalization;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Провайдер документов.
/// </summary>
public sealed partial class DirectoryService : IDirectoryService, IDisposable
{
    /// <summary>
    /// Возвращает каталоги, доступные пользователю, из набора идентификаторов.
    /// </summary>
    public List<long> HasRightsToDirectories(List<long> directoryIds, User user, AccessType type)
    {
        // An empty id list or a null user yields an empty list without any repository call.
        if (!directoryIds.FastAny() || user == null)
        {
            return new List<long>(0);
        }
        
        List<DocumentDirectory> directories = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory()
        {
            Ids = directoryIds.Distinct().ToArray(),
            OnlyIds = true
        });
        
        return HasRightsToDirectory(directories, user, type).Select(x => x.Id).ToList();
    }

    /// <summary>
    /// Получить список id пользователей, которым принадлежит разрешение
    /// </summary>
    public HashSet<long> GetUserIdsWithPermission(User user, string permissionCode)
    {
        if (user == null)
        {
            return new HashSet<long>(0);
        }
        
        string key = user.Id.ToString(CultureInfo.InvariantCulture) + ":" + permissionCode;
        // Results are cached per user id and permission code.
        HashSet<long> cacheResult = _cachePermissions[key];
        
        if (cacheResult != null)
        {
            return cacheResult;
        }
        
        // The service is asked about this single user, and the result is stored in the cache
        // before it is returned.
        cacheResult = _userPermissionService.GetUserIdsWithPermission(new List<long>(){user.Id}, permissionCode);
        _cachePermissions[key] = cacheResult;
        
        return cacheResult;
    }

    public HashSet<long> GetAvailableDirectoryIds(IEnumerable<long> directoryIds)
    {
        // A fresh map means nothing is reused between calls.
        return GetAvailableDirectoryIds(directoryIds, new Dictionary<long, bool>());
    }

    /// <summary>
    /// Hides documents in directories whose personal area owner has the
    /// <c>disk.my_documents.disable</c> permission.
    /// </summary>
    public HashSet<long> GetAvailableDirectoryIds(IEnumerable<long> directoryIds, IDictionary<long, bool> myDocumentsOwnerAvailability)
    {
        // The availability map is both read and written, so it must be non-null and mutable.
        ArgumentNullException.ThrowIfNull(myDocumentsOwnerAvailability);

        // Non-positive ids and duplicates are removed, and a null input is treated as empty. For
        // example, [3, 0, 3, -1] becomes [3].
        List<long> listId = directoryIds?.Where(x => x > 0).Distinct().ToList() ?? new List<long>(0);
        if (listId.Count == 0)
        {
            return [];
        }

        // A hierarchy-restore message is published for every non-empty request, before the roots
        // are read, and it is not awaited.
        _singleRmqBus.Publish(new RestoreFolderHierarchyMessage
        {
            DirectoryIds = listId,
        });

        Dictionary<long, DocumentDirectory> roots = _documentDirectoryRepository.GetRoots(listId);
        // Only owners of personal (Document) roots are looked up, and owners already present in
        // the caller's map are skipped. A caller can pass one map across several calls so each
        // owner's permission is fetched once.
        List<long> personalAreaOwnerIds = roots.Values
            .Where(x => x.Type == DirectoryType.MyDocument && x.OwnerId.HasValue)
            .Select(x => x.OwnerId.Value)
            .Distinct()
            .ToList()
            .Where(x => !myDocumentsOwnerAvailability.ContainsKey(x))
            .ToList();
        // An empty owner list skips the permission service call entirely.
        HashSet<long> personalAreaOwnerIdsWithPermission = personalAreaOwnerIds.Count == 0
            ? []
            : _userPermissionService.GetUserIdsWithPermission(personalAreaOwnerIds, "disk.my_documents.disable");

        foreach (long ownerId in personalAreaOwnerIds)
        {
            // An owner is available when they lack the disable permission. For example, with
            // owners 5 and 7 where only 7 holds it, the map gains 5 → true and 7 → false.
            myDocumentsOwnerAvailability[ownerId] = !personalAreaOwnerIdsWithPermission.Contains(ownerId);
        }

        // A directory is kept only if its root was found. Roots that are not personal (Document)
        // areas pass as they are, while personal roots pass only when the owner is recorded as
        // available. A personal root with no owner is always dropped.
        return listId.Where(id => roots.TryGetValue(id, out DocumentDirectory directory) &&
            (directory.Type != DirectoryType.MyDocument || (directory.OwnerId.HasValue && myDocumentsOwnerAvailability.TryGetValue(directory.OwnerId.Value, out bool isAvailable) && isAvailable))).ToHashSet();
    }

    /// <summary>
    /// Идентификаторы корневых папок (<see cref="DirectoryType.MyDocument"/>), скрытых настройкой отключения доступа к личной папке.
    /// </summary>
    public long[] GetUnavailableDirectoryRootIds()
    {
        // Only top-level Document directories (no parent) are candidates, so the result holds root
        // ids only.
        long[] rootIds = _documentDirectoryRepository.Get(DirectoryType.MyDocument)
            .Where(x => !x.ParentId.HasValue)
            .Select(x => x.Id)
            .Distinct()
            .ToArray();

        HashSet<long> availableRootIds = GetAvailableDirectoryIds(rootIds);

        // The result keeps the candidates that the availability filter rejected, so it is the
        // complement of the available set.
        return rootIds.Where(x => !availableRootIds.Contains(x)).ToArray();
    }

    /// <summary>
    /// Получение информации о наличии прав на выполнение действия с каталогом.
    /// </summary>
    /// <param name="directoryId">Идентификатор каталога, к которому проверяется доступ у пользователя.</param>
    /// <param name="user">Пользователь.</param>
    /// <param name="type">Тип прав доступа.</param>
    /// <returns>Каталог - если разрешен, иначе null.</returns>
    public DocumentDirectory GetDirectoryHasRights(long directoryId, User user, AccessType type)
    {
        if (user == null)
        {
            return null;
        }

        DocumentDirectory directory = GetLocalDir(directoryId);
        if (directory == null)
        {
            return null;
        }

        // The parent is loaded when one exists because the rights service may decide access from
        // it.
        DocumentDirectory parent = null;
        if (directory.ParentId != null)
        {
            parent = GetLocalDir(directory.ParentId.Value);
        }

        if (HasRightsToDirectory(directory, user, type, parent))
        {
            return directory;
        }

        return null;
    }

    /// <summary>
    /// Получение информации о наличии прав на выполнение действия с каталогом.
    /// </summary>
    /// <param name="directoryId">Идентификатор каталога, к которому проверяется доступ у пользователя.</param>
    /// <param name="user">Пользователь.</param>
    /// <param name="accessType">Тип прав доступа.</param>
    public DocumentDirectory CheckRightsToDirectory(long directoryId, User user, AccessType accessType)
    {
        // A null user fails fast here, whereas GetDirectoryHasRights would simply return null.
        ArgumentNullException.ThrowIfNull(user);

        DocumentDirectory existDirectory = GetDirectoryHasRights(directoryId, user, accessType);
        if (existDirectory == null)
        {
            // A missing directory and denied access produce the same NotAcceptable error.
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have access rights to directory {directoryId}");
        }

        return existDirectory;
    }

    /// <summary>
    /// Копирование каталога с проверкой прав.
    /// </summary>
    public long CopyDirectory(List<long> ids, long toDirectoryId, User user, CopyRules conflictRule)
    {
        ArgumentNullException.ThrowIfNull(ids);

        // Проверяем права на каталог, в который перемещаем подкаталог или документ
        CheckRightsToDirectory(toDirectoryId, user, AccessType.Write);
        foreach (long dirId in ids)
        {
            // Проверяем права на копируемый объект
            CheckRightsToDirectory(dirId, user, AccessType.Write);
            // Lock flags are checked per source after the rights check, and a lock blocks the copy
            // even when rights exist.
            CheckRightsLockFlags(user, dirId);
        }

        return CopyDirWithoutCheckRights(ids, toDirectoryId, user.Id, conflictRule, user);
    }

    /// <summary>
    /// Дублирование каталога.
    /// </summary>
    public long DuplicateDirectory(long id, User user)
    {
        CheckRightsToDirectory(id, user, AccessType.Write);

        DocumentDirectory directory = GetLocalDir(id);
        if (directory == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Unable to find directory with id {id}");
        }

        // Directories that carry a PatternId cannot be duplicated.
        if (directory.PatternId != null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Folder shouldn't be root directory");
        }

        if (directory.ParentId == null)
        {
            throw new ApiException(ApiStatusCode.ServerError, "Folder doesn't have parent");
        }

        DocumentDirectory parent = GetLocalDir(directory.ParentId.Value);
        if (parent == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Unable to find parent");
        }

        // Duplicates are allowed only inside parents of type None or Document, and all other
        // parent types are rejected.
        switch (parent.Type)
        {
            case DirectoryType.None:
            case DirectoryType.MyDocument:
            {
                CheckRightsToDirectory(parent.Id, user, AccessType.Write);

                UserMetricsSummary userMetrics = _userQuotaService.GetUserMetrics(user.Id, user.CustomerId);
                // The quota is enforced only when both the quota size and the used memory are
                // known; otherwise duplication proceeds unchecked.
                if (userMetrics?.Quota?.Size != null && userMetrics?.Metrics?.UsedMemory != null)
                {
                    long duplicationSize = _documentDirectoryRepository.GetDuplicationSize(id);
                    // Available space can be negative when usage already exceeds the quota.
                    long availableQuota = userMetrics.Quota.Size - userMetrics.Metrics.UsedMemory;
                    // A size of zero or less never trips the check.
                    if (duplicationSize > 0 && duplicationSize > availableQuota)
                    {
                        // Negative availability is reported as 0 KB. For example, with a quota of
                        // 1000, usage of 1500 and a size of 2048, the message reads Available 0,
                        // required 2, needed 2.
                        decimal availableQuotaKb = (decimal)Math.Max(0, availableQuota) / 1024;
                        decimal duplicationNeededKb = (decimal)duplicationSize / 1024;
                        throw new ApiException(
                            ApiStatusCode.BadRequest,
                            $"Not enough quota space. Available: {availableQuotaKb} KB, required: {duplicationNeededKb} KB, needed: {duplicationNeededKb - availableQuotaKb} KB");
                    }
                }

                // The duplicate goes into the same parent under the Duplicate conflict rule.
                return CopyDirWithoutCheckRights(new List<long> { id }, parent.Id, user.Id, CopyRules.Duplicate, user);
            }
            default:
                throw new ApiException(ApiStatusCode.BadRequest, $"Cannot duplicate inside folder with type \"{parent.Type}\"");
        }
    }

    public void SetHasShare(List<long> ids, bool hasShare)
    {
        _documentDirectoryRepository.UpdateShare(ids, hasShare);
    }

    private void CheckRightsLockFlags(User user, long id)
    {
        // Any returned lock right means a block on download, copy or print.
        if (_accessRightsService.GetRights([id], user, EntityTypes.Document, AccessType.LockCopy).FastAny())
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access right to directory {id} Locked for download, copy or print");
        }
    }

    /// <summary>
    /// Копирование каталога без проверки прав. Устанавливается в основном для внутренних операцией с иерархией.
    /// </summary>
    public long CopyDirWithoutCheckRights(List<long> ids, long toDirectoryId, long userId, CopyRules conflictRule, User user = null)
    {
        // Проверяем корректность идов копируемых объектов
        List<DocumentDirectory> directories = _documentDirectoryRepository.GetByIds(ids);
        // The request fails only when none of the ids resolve. The message still carries every
        // requested id.
        if (!directories.FastAny())
        {
            throw new ApiException(ApiStatusCode.NotFound);
        }

        CheckCanCopyOrMove(directories);

        UserTask currentTask = new()
        {
            Status = UserTaskStatus.New,
            Type = UserTaskType.CopyDirectory,
            UserId = userId
        };
        // The task is saved first so that its id travels in the message and can be returned for
        // progress tracking.
        currentTask = _taskRepository.Save(currentTask);

        CopyDirectoryMessage message = new()
        {
            Items = ids,
            ToDirectoryId = toDirectoryId,
            Rule = conflictRule,
            Task = currentTask,
            User = user
        };

        _singleRmqBus.Publish(message);
        return currentTask.Id;
    }

    public void CheckCanCopyOrMove(List<DocumentDirectory> directories)
    {
        // Any single directory with a PatternId rejects the whole batch.
        if (directories.Any(x => x.PatternId != null))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Can not copy root directories");
        }
    }

    /// <summary>
    /// Постановка в очередь задачи архивации каталога.
    /// </summary>
    public long ArchiveDirectory(ArchiveDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        
        LinkItem linkItem = null;
        User user = request.User;
        // A link uid takes precedence over the user. Link access is checked against the link
        // itself, not the user.
        if (!string.IsNullOrEmpty(request.Uid))
        {
            // Получение информации о ссылке
            linkItem = _linkItemRepository.GetLink(request.Uid);

            // Проверка, что линк существует и к каталогу имеются права
            if (linkItem is null || !HasRightToDirectory(linkItem, request.Id, AccessType.Download))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Does not have access right to directory");
            }
        }
        else if (user != null)
        {
            // Проверка наличия прав доступа на объект
            if (!HasRightsToDirectory(request.Id, user, AccessType.Download))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "User does not have access right to directory");
            }

            // Lock flags apply only to user requests, not to link requests.
            CheckRightsLockFlags(user, request.Id);
        }

        UserTask task = _taskRepository.Save(new()
        {
            Status = UserTaskStatus.New,
            Type = UserTaskType.ArchiveDirectory,
            UserId = user?.Id ?? -request.Device?.Id ?? -1,
            DeviceUid = request.Device?.DeviceUid
        });

        ArchiveDirectoryMessage message = new()
        {
            User = user,
            SubDirectoryIds = request.SubDirectoryIds,
            DocumentIds = request.DocumentIds,
            DirectoryId = request.Id,
            Task = task,
            AccessLink = linkItem,
            DestId = request.DestId
        };

        _singleRmqBus.Publish(message);
        return task.Id;
    }

    /// <summary>
    /// Создание zip-архива из набора папок и документов
    /// </summary>
    /// <param name="id">Идентификатор корневой папки исходного дерева</param>
    /// <param name="user">Пользователь</param>
    /// <param name="destDirId">Папка назначения, в которую поместится созданная папка с архивом</param>
    /// <param name="documentIds">Идентификаторы документов для включения</param>
    /// <param name="subDirectoryIds">Идентификаторы подкаталогов для включения</param>
    /// <returns>Идентификатор задачи для отслеживания времени исполнения</returns>
    public long CreateArchiveDirectory(long id, User user, long destDirId, List<long> documentIds, List<long> subDirectoryIds)
    {
        ArgumentNullException.ThrowIfNull(user);

        // Проверка наличия прав доступа на папку источник
        if (!HasRightsToDirectory(id, user, AccessType.None))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access right to directory {id}");
        }

        // Проверка наличия прав доступа на папку назначения
        if (!HasRightsToDirectory(destDirId, user, AccessType.Write))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not have access right to directory {destDirId}");
        }

        // Проверка наличия прав доступа на папку назначения
        const AccessType rights = AccessType.Write;
        if (!HasRightsToDirectory(destDirId, user, rights))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "User does not have access right to directory");
        }

        UserTask task = _taskRepository.Save(new UserTask
        {
            Status = UserTaskStatus.New,
            Type = UserTaskType.CreateArchiveDirectory,
            UserId = user.Id
        });

        // Публикация сообщения о создании архива в очередь
        _singleRmqBus.Publish(new CreateArchiveDirectoryMessage
        {
            User = user,
            SubDirectoryIds = subDirectoryIds,
            DocumentIds = documentIds,
            DestDirId = destDirId,
            DirectoryId = id,
            Task = task
        });

        return task.Id;
    }

    /// <summary>
    /// Получение информации о наличии прав на выполнение действия с каталогом.
    /// </summary>
    /// <param name="directory">Каталог, к которому проверяется доступ у пользователя.</param>
    /// <param name="user">Пользователь.</param>
    /// <param name="type">Тип прав доступа.</param>
    /// <param name="parentDirectory">Родительский каталог.</param>
    /// <returns>True - если разрешен, иначе False.</returns>
    public bool HasRightsToDirectory(DocumentDirectory directory, User user, AccessType type, DocumentDirectory parentDirectory = null)
    {
        return HasRightsToDirectory(new DocumentDirectoryRightsRequest
        {
            Directory = directory,
            ParentDirectory = parentDirectory,
            Type = type,
            User = user
        });
    }

    public bool HasRightsToDirectory(DocumentDirectoryRightsRequest request)
    {
        return _directoryAccessRightService.HasRights(request);
    }

    /// <summary>
    /// Нужно ли перечитать пользователя перед проверкой прав.
    /// </summary>
    private static bool ShouldBypassRightsCache(AccessType type)
    {
        // Read-only access types can rely on the user object as given, and every other type forces
        // a reload.
        return type switch
        {
            AccessType.None => false,
            AccessType.Download => false,
            _ => true
        };
    }

    /// <summary>
    /// Фильтрация каталогов.
    /// </summary>
    /// <param name="directories">Коллекция объектов каталогов для фильтрации.</param>
    /// <param name="user">Пользователь для которого выполняется фильтрация.</param>
    /// <param name="type">Тип разрешения доступа.</param>
    public List<DocumentDirectory> HasRightsToDirectory(List<DocumentDirectory> directories, User user, AccessType type)
    {
        if (user is null)
        {
            return new List<DocumentDirectory>(0);
        }

        // For access types other than None, Read and Download, the user is reloaded so that the
        // role checks below see current data. If the reload returns null, the passed-in user is
        // used instead.
        if (ShouldBypassRightsCache(type))
        {
            user = _userService.Get(user.Id, false) ?? user;
        }

        List<DocumentDirectory> resultItems = new(directories.Count);
        List<DocumentDirectory> elseItems = new(directories.Count);

        // Null entries are skipped, and the result keeps the input order within each decision
        // group, with the batched items last.
        foreach (DocumentDirectory directory in directories)
        {
            if (directory is null)
            {
                continue;
            }

            // Собственник
            if (directory.OwnerId == user.Id)
            {
                resultItems.Add(directory);
                continue;
            }

            // This covers a company root directory under AccessType.None, and it applies only to
            // users holding no Admin role.
            if ((directory.Type.HasFlag(DirectoryType.Root) && directory.CustomerId == user.CustomerId)
                && type == AccessType.None
                && user.Roles.All(x => x.Type != RoleType.Admin))
            {
                resultItems.Add(directory);
                continue;
            }

            // Sync-storage directories are decided here for everyone: only super-admins get them,
            // and they never reach the per-item rights check.
            if (directory.Type.HasFlag(DirectoryType.FilesSyncStorage))
            {
                if (!user.IsSuperAdmin())
                {
                    continue;
                }

                resultItems.Add(directory);
                continue;
            }

            //Администратор имеет неограниченные права на папки своей компании
            if (!(directory.Type.HasFlag(DirectoryType.Common) && directory.CustomerId != user.CustomerId) &&
                ((directory.Type.HasFlag(DirectoryType.Root) && user.IsSuperAdmin()) || _customersService.IsAdmin(user.Roles, directory.CustomerId)))
            {
                resultItems.Add(directory);
                continue;
            }

            // A Trash directory of the user's own company never falls through to the rights check.
            // It is added only when the user is not Admin in every role and the request is not
            // View.
            if (directory.Type.HasFlag(DirectoryType.Trash) &&
                directory.CustomerId == user.CustomerId)
            {
                if (!user.Roles.All(x => x.Type == RoleType.Admin) &&
                    type != AccessType.View)
                {
                    resultItems.Add(directory);
                }
            }
            else
            {
                elseItems.Add(directory);
            }
        }

        // Everything not decided above is checked in a single batched rights query rather than one
        // query per directory.
        if (elseItems.FastAny())
        {
            List<long> hasRightsList = _accessRightsService.HasRights(elseItems.Select(x => x.Id).ToList(), user, EntityTypes.Directory, type);
            foreach (DocumentDirectory directory in elseItems)
            {
                if (hasRightsList.Contains(directory.Id))
                {
                    resultItems.Add(directory);
                }
            }
        }

        return resultItems;
    }

    /// <summary>
    /// Получение наибольших прав доступа пользователя к устройству или папке.
    /// </summary>
    /// <param name="id">Идентификатор папки или устройства к которому нужно получить наибольшие права пользователя.</param>
    /// <param name="user">Пользователь, для которого нужно получить наибольшие права доступа.</param>
    /// <returns>Права доступа.</returns>
    public AccessType GetRightsToDirectory(long id, User user)
    {
        DocumentDirectory directory = GetLocalDir(id);
        return GetRightsToDirectory(directory, user);
    }

    /// <summary>
    /// Получение наибольших прав доступа пользователя к устройству или папке.
    /// </summary>
    /// <param name="directory">Каталог к которому нужно получить наибольшие права пользователя.</param>
    /// <param name="user">Пользователь, для которого нужно получить наибольшие права доступа.</param>
    /// <returns>Права доступа.</returns>
    public AccessType GetRightsToDirectory(DocumentDirectory directory, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (directory == null)
        {
            // A missing directory yields Denied rather than an exception.
            return AccessType.Deny;
        }

        // Company admins and owners get All without any rights lookup.
        if (_customersService.IsAdmin(user.Roles, directory.CustomerId))
        {
            return AccessType.All;
        }

        if (directory.OwnerId == user.Id)
        {
            return AccessType.All;
        }

        // This blocks synchronously on the async call, and the highest access type granted wins.
        AccessRight right = _accessRightsService.GetRightsAsync(new List<long> { directory.Id }, user, EntityTypes.Document).Result.Values
            .OrderByDescending(x => x.Type)
            .FirstOrDefault();
        return right?.Type ?? AccessType.Deny;
    }

    /// <summary>
    /// Перемещение каталога в папку портала.
    /// </summary>
    /// <param name="id">ИД перемещаемой папки.</param>
    /// <param name="user">Пользователь осуществляющий операцию.</param>
    /// <param name="name">Наименование папки назначения.</param>
    /// <param name="parentId">Уникальный идентификатор родительской папки.</param>
    /// <param name="owner">Владелец папки, выбранный пользователем.</param>
    public bool MoveDirectoryToOwner(long id, User user, string name, long parentId, User owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        bool hasRights = HasRightsToDirectory(id, user, AccessType.Write);
        if (!hasRights)
        {
            return false;
        }

        // The directory is loaded after the rights check and passed on as is, even if it is null.
        DocumentDirectory localDir = GetLocalDir(id);

        bool moveResult = MoveDirectoryToOwnerRecurse(localDir, user, owner, parentId, name);
        if (!moveResult)
        {
            return false;
        }

        return true;
    }

    public DocumentDirectoryDataModel GetCommonTypeDirectory(long customerId)
    {
        // Roots are initialised before the lookup, and null is returned when the company has no
        // common root.
        InitRoots();
        return _commonRoots.TryGetValue(customerId, out DocumentDirectory result) ? result.Map(null) : null;
    }

    /// <summary>
    /// Получение корневой папки по идентификатору
    /// </summary>
    public DocumentDirectory GetRoot(long id)
    {
        return _documentDirectoryRepository.GetRoot(id);
    }

    /// <summary>
    /// Получение папки по идентификатору
    /// </summary>
    public DocumentDirectory GetLocalDir(long directoryId)
    {
        // This returns null when the id does not exist.
        return _documentDirectoryRepository.GetByIds([directoryId]).FirstOrDefault();
    }
}
