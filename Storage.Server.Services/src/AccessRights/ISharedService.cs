using System;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Entities;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.AccessRights;

/// <summary>
/// Сервис для шаринга документов
/// </summary>
public interface ISharedService
{
    /// <summary>
    /// Отменяет доступ к документу для пользователя или группы
    /// </summary>
    /// <param name="user"></param>
    /// <param name="entityType"></param>
    /// <param name="entityId"></param>
    void UnShare(User user, EntityTypes entityType, long entityId);

    /// <summary>
    /// Удаляет права пользователя или группы без проверки на права доступа для безопасных внутренних операций
    /// </summary>
    void Delete(User user, EntityTypes entityType, long entityId, long? userId = null, long? roleId = null);

    /// <summary>
    /// Проверяет наличие нужных прав у текущего пользователя по документу
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="entityId"></param>
    /// <param name="currentUser"></param>
    /// <param name="accessType"> </param>
    /// <returns></returns>
    bool HasRights(EntityTypes entityType, long entityId, User currentUser, AccessType accessType);

    /// <summary>
    /// Метод производит шаринг документа или папки
    /// </summary>
    void ShareEntity(ShareEntityRequest request);

    /// <summary>
    /// Возвращает список прав назначенных на документ
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="entityId"></param>
    /// <param name="currentUser"></param>
    /// <returns></returns>
    AccessRightResponse GetAccess(EntityTypes entityType, long entityId, User currentUser);

    /// <summary>
    /// Проверяет наличие любых прав на документ
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="entityId"></param>
    /// <param name="currentUser"></param>
    /// <returns></returns>
    bool HasRights(EntityTypes entityType, long entityId, User currentUser);

    /// <summary>
    /// При расшаривании проверяем права доступа
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="entityId"></param>
    /// <param name="currentUser"></param>
    /// <returns></returns>
    AccessRightResponse CheckAccessRightResponse(EntityTypes entityType, long entityId, User currentUser);
    
    /// <summary>
    /// Проверяет наличие некоторых правил при создании публичной ссылки
    /// </summary>
    /// <param name="entityType"></param>
    /// <param name="entityId"></param>
    /// <param name="currentUser"></param>
    /// <param name="password"> </param>
    /// <param name="expirationDate"></param>
    void CheckExternalLinkRules(EntityTypes entityType, long entityId, User currentUser, string password, DateTime? expirationDate,
        AccessType accessType);
}
