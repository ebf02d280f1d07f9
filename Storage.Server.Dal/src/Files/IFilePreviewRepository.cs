using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

/// <summary>
/// Links between stored files and their preview images.
/// </summary>
public interface IFilePreviewRepository
{
    void Add(PreviewFileLink item);
    
    IEnumerable<PreviewFileLink> GetByFileId(List<long> fileIds);
    
    /// <summary>
    /// Requires a session, while Delete takes an optional one.
    /// </summary>
    IEnumerable<PreviewFileLink> GetByEntityId(List<long> entityIds, EntityTypes entityType, ISessionContext session);
    
    /// <summary>
    /// Удаляет предпросмотры в случае их удаления.
    /// </summary>
    /// <param name="entityIds">Список сущностей, к которым привязан предпросмотр</param>
    /// <param name="entityType">Тип сущности</param>
    /// <param name="session">Сессия</param>
    void Delete(List<long> entityIds, EntityTypes entityType, ISessionContext? session = null);
}
