/*
 * Decides whether a user may access a document, reloading the user first for non-read levels.
 * Access goes to the document's owner, then to anyone the directory check allows on the containing
 * directory, then to holders of explicit document rights from the access rights service. A missing
 * user or document yields false.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.AccessRights;

public sealed class DocumentAccessRightService : IDocumentAccessRightService
{
    private readonly IAccessRightsService _accessRightsService;

    private readonly IDirectoryAccessRightService _directoryAccessRightService;

    private readonly IDocumentRepository _documentRepository;

    private readonly IUserService _userService;

    public DocumentAccessRightService(
        IAccessRightsService accessRightsService,
        IDirectoryAccessRightService directoryAccessRightService,
        IDocumentRepository documentRepository,
        IUserService userService)
    {
        _accessRightsService = accessRightsService;
        _directoryAccessRightService = directoryAccessRightService;
        _documentRepository = documentRepository;
        _userService = userService;
    }

    public bool HasRights(long documentId, User? user, AccessType type)
    {
        if (user == null)
            return false;

        // Same cache rule as directories: levels other than read reload the user and query rights
        // without the cache.
        var isWriteCheck = DirectoryAccessRightService.ShouldBypassRightsCache(type);
        if (isWriteCheck)
            user = _userService.Get(user.Id) ?? user;

        // The short form supplies the owner and containing directory ids used below.
        var documentInfo = _documentRepository.GetShortById(documentId);
        if (documentInfo == null)
            return false;

        // 1. Если пользователь является владельцем файла, то у него есть доступ
        if (documentInfo.OwnerId == user.Id)
            return true;

        // 2. Если пользователь имеет доступ к каталогу, в котором есть данный документ, то у него есть доступ и к самому-документу
        if (_directoryAccessRightService.HasRights(documentInfo.DirectoryId, user, type))
        {
            return true;
        }

        // 3. Получаем доступ по ролям
        var rights = _accessRightsService.HasRights(new CheckRightsRequest
        {
            Ids = new List<long>(1) { documentId },
            User = user,
            EntityType = EntityTypes.Document,
            Type = type,
            DoNotUserCache = isWriteCheck
        });
        // The service returns the ids it grants; whether this document's id is among them decides
        // the result.
        if (rights.Contains(documentId))
            return true;

        return false;
    }
}
