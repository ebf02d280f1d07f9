using Microsoft.EntityFrameworkCore;
using Storage.Server.Common;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Common;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.AccessRights;

/// <summary>
/// Сервис, отвечающий за проверку прав доступа к папкам
/// </summary>
public interface IDirectoryAccessRightService
{
    /// <summary>
    /// Проверяет наличие доступа у пользователя на папку, учитывая группы, через которые пользователь получил доступ
    /// </summary>
    /// <param name="directoryId"></param>
    /// <param name="user"></param>
    /// <param name="type"></param>
    /// <returns></returns>
    bool HasRights(long directoryId, User user, AccessType type);

    /// <summary>
    /// Проверяет наличие доступа у пользователя на папку, учитывая группы, через которые пользователь получил доступ
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    bool HasRights(DocumentDirectoryRightsRequest request);
}
