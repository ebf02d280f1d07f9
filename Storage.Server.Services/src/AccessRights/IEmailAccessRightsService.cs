using Microsoft.EntityFrameworkCore;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Services.AccessRights;

/// <summary>
/// Rights checks on folders for a given user.
/// </summary>
public interface IEmailAccessRightsService
{
    /// <summary>
    /// Проверяет у пользователя права на папки 
    /// </summary>
    /// <param name="user"></param>
    /// <param name="folderId"></param>
    /// <param name="accessType"></param>
    /// <returns></returns>
    bool HasRightsToFolder(User user, long folderId, AccessType accessType = AccessType.NotSet);
}
