/*
 * Decides whether a user may access a directory at a given level, returning true at the first rule
 * that grants it. The id overload loads the directory and defers to the request overload. That
 * overload tries, in order, ownership, the personal trash, the root directory, admin viewing
 * inside rooms and superadmin access to shared trash. Last come explicit rights, taken from the
 * request or from the access rights service. ShouldBypassRightsCache is shared with the document
 * check to decide when to reload the user and skip cached rights.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.AccessRights;

public sealed class DirectoryAccessRightService : IDirectoryAccessRightService
{
    /// <summary>
    /// Ancestor types that place a directory inside a room, used for the repository lookup when
    /// neither the directory nor its parent has a room type.
    /// </summary>
    private static readonly DirectoryType[] RoomTypes =
    {
        DirectoryType.Rooms,
        DirectoryType.MyTrash
    };

    private readonly IAccessRightsService _accessRightsService;

    private readonly ICustomersService _customersService;

    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;

    private readonly IUserService _userService;

    public DirectoryAccessRightService(
        IAccessRightsService accessRightsService,
        ICustomersService customersService,
        IDocumentDirectoryRepository documentDirectoryRepository,
        IUserService userService)
    {
        _accessRightsService = accessRightsService;
        _customersService = customersService;
        _documentDirectoryRepository = documentDirectoryRepository;
        _userService = userService;
    }

    public bool HasRights(
        long directoryId,
        User? user,
        AccessType type)
    {
        if (user == null)
            return false;

        // An unknown id gives a null directory, which the request overload turns into false.
        var directory = _documentDirectoryRepository
            .GetByIds([directoryId])
            .FirstOrDefault();
        return HasRights(new DocumentDirectoryRightsRequest
        {
            Directory = directory,
            User = user,
            Type = type
        });
    }

    public bool HasRights(DocumentDirectoryRightsRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var user = request.User;
        var directory = request.Directory;
        var type = request.Type;
        var parentDirectory = request.ParentDirectory;

        if (user == null || directory == null)
            return false;

        // Non-read levels reload the user so role changes count at once, keeping the passed user
        // if the reload finds none, and later skip the rights cache; Full takes this path, Read
        // does not.
        var isWriteCheck = ShouldBypassRightsCache(type);

        if (isWriteCheck)
            user = _userService.Get(user.Id) ?? user;

        // 1. Если пользователь является владельцем директории, то у него есть доступ
        if (directory.OwnerId == user.Id)
            return true;

        // 2. Проверяем, является ли каталог корневым "Моя корзина"
        var type1 = directory.Type;
        // Within the user's customer, a user whose roles are all of the User type is refused,
        // including a user with no roles, since All is true on an empty list; everyone else gets
        // every level but Full.
        if ((type1 & DirectoryType.MyTrash) == DirectoryType.MyTrash &&
            directory.CustomerId == user.CustomerId)
        {
            if (user.Roles.All(x => x.Type == RoleType.User))
                return false;

            return type != AccessType.Full;
        }

        // Admin status is judged for the directory's customer unless the request already carries
        // it.
        var isAdmin = request.IsAdmin ?? _customersService.IsAdmin(user.Roles, directory.CustomerId);

        // 3. Проверяем, является ли каталог "Мои документы"
        if ((type1 & DirectoryType.Root) == DirectoryType.Root)
        {
            // Read on the root of the user's own customer needs only a role set with no User role;
            // other levels or customers need superadmin or admin status.
            if (directory.CustomerId == user.CustomerId && type == AccessType.Read)
            {
                if (user.Roles.All(x => x.Type != RoleType.User))
                    return true;
            }

            if (user.IsSuperAdmin() || isAdmin)
            {
                return true;
            }
        }

        // Разрешаем admin просматривать комнаты своего customer даже с системной "общей" ролью
        if (isAdmin && IsViewAccess(type) && !IsForeignRoom(directory, parentDirectory, user) && IsInsideRoom(directory, parentDirectory))
        {
            // Being inside a room but not a foreign one means the directory belongs to the user's
            // customer; the cheap flag tests run first so the repository lookup is reached only
            // when they pass.
            return true;
        }

        // Both CommonTrash and FormFillingRoomsTrash flags must be present on the directory or its
        // parent; one alone does not match.
        if (user.IsSuperAdmin() &&
            ((type1 & (DirectoryType.CommonTrash | DirectoryType.FormFillingRoomsTrash)) ==
             (DirectoryType.CommonTrash | DirectoryType.FormFillingRoomsTrash) ||
             (parentDirectory != null &&
              (parentDirectory.Type & (DirectoryType.CommonTrash | DirectoryType.FormFillingRoomsTrash)) ==
              (DirectoryType.CommonTrash | DirectoryType.FormFillingRoomsTrash))) &&
            directory.CustomerId == user.CustomerId)
        {
            {
                return true;
            }
        }

        // 4. Получаем доступ по ролям
        if (request.HasRights != null)
            return request.HasRights.Contains(directory.Id) ||
                   CanAdminViewRoom(request, user, isAdmin);

        var id = directory.Id;

        // Without a precomputed rights set, the service is asked about this one directory,
        // skipping its cache on write checks; a miss still falls back to admin room viewing.
        var checkRequest = new CheckRightsRequest
        {
            Ids = [id],
            User = user,
            EntityType = EntityTypes.Directory,
            Type = type,
            DoNotUserCache = isWriteCheck
        };
        var hasDirectoryRights = _accessRightsService.HasRights(checkRequest);

        return hasDirectoryRights.Contains(id) ||
               CanAdminViewRoom(request, user, isAdmin);
    }

    /// <summary>
    /// Grants only view levels, only to an admin of the directory's own customer, and only inside a
    /// room.
    /// </summary>
    private bool CanAdminViewRoom(
        DocumentDirectoryRightsRequest request,
        User user,
        bool isAdmin)
    {
        var directory = request.Directory;
        if (!IsViewAccess(request.Type) ||
            directory.CustomerId != user.CustomerId ||
            !isAdmin)
        {
            return false;
        }

        return IsInsideRoom(directory, request.ParentDirectory);
    }

    private bool IsForeignRoom(
        DocumentDirectory directory,
        DocumentDirectory? parentDirectory,
        User user)
    {
        return directory.CustomerId != user.CustomerId && IsInsideRoom(directory, parentDirectory);
    }

    private bool IsInsideRoom(
        DocumentDirectory directory,
        DocumentDirectory? parentDirectory)
    {
        // Type flags of the directory and its parent are checked first; the repository is asked
        // for a room-type ancestor only when both miss.
        if (IsRoomType(directory.Type) ||
            parentDirectory != null && IsRoomType(parentDirectory.Type))
        {
            return true;
        }

        return _documentDirectoryRepository.HasParentOfType(directory.Id, RoomTypes);
    }

    private static bool IsViewAccess(AccessType type)
    {
        // Equality, not a flag test: only Read or exactly all four flags together count as
        // viewing.
        return type == AccessType.Read ||
               type == (AccessType.Allow | AccessType.Deny | AccessType.None | AccessType.Reserved);
    }

    private static bool IsRoomType(DirectoryType type)
    {
        return (type & DirectoryType.Rooms) == DirectoryType.Rooms ||
               (type & DirectoryType.MyTrash) == DirectoryType.MyTrash;
    }

    /// <summary>
    /// Возвращает признак того, нужно ли пропускать кеш прав доступа
    /// </summary>
    /// <param name="type">Уровень доступа</param>
    /// <returns>Признак необходимости пропуска кеша прав доступа</returns>
    public static bool ShouldBypassRightsCache(AccessType type)
    {
        // Кешируем только для чтения
        return type != AccessType.Read &&
               type != (AccessType.Allow | AccessType.Deny | AccessType.None) &&
               type != (AccessType.Allow | AccessType.Deny | AccessType.None | AccessType.Reserved);
    }
}
