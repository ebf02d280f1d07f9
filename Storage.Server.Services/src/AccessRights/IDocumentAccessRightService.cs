using Microsoft.EntityFrameworkCore;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Common;

namespace Storage.Server.Services.AccessRights;

/// <summary>
/// Сервис, отвечающий за проверку прав доступа к документам
/// </summary>
public interface IDocumentAccessRightService
{
    /// <summary>
    /// Проверяет доступы у переданного пользователя к документу, здесь учитываются также доступы к папке
    /// </summary>
    /// <param name="documentId"></param>
    /// <param name="user"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    bool HasRights(long documentId, User user, AccessType type);
}
