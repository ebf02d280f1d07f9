using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

/// <summary>
/// Directory storage: tree, owners, sharing, rights flags, sizes and roots.
/// </summary>
public interface IDocumentDirectoryRepository
{
    /// <summary>
    /// Возвращает список каталогов, котоыре имеют запрашиваемый каталог своим родителем
    /// </summary>
    /// <param name="ids">Список ID каталогов</param>
    /// <returns>Список каталогов, которые находятся в корне каталогов из запроса</returns>
    List<DirectoryShortParent> GetChildren(List<long> ids);
    
    
    /// <summary>
    /// Обновление каталогов
    /// </summary>
    /// <param name="items">Используются ID и ParentId</param>
    List<DocumentDirectory> Update(List<DocumentDirectory> items);
    
    /// <summary>
    /// Moves the user's directories to another organization.
    /// </summary>
    void ChangeCustomer(int customerId, long userId);
    
    /// <summary>
    /// Sets one share flag value for every listed directory.
    /// </summary>
    void UpdateShare(List<long> ids, bool hasShare);
    
    /// <summary>
    /// Ids of directories detected as duplicates.
    /// </summary>
    List<long> GetDoubles();
    
    /// <summary>
    /// Builds a name for a copy placed under parentId, so it can differ from an existing sibling.
    /// </summary>
    string GetCopyName(long parentId, string name);
    
    List<long> GetSharedByMe(User user);
    
    List<long> GetSharedToMe(User user);
    
    List<DocumentDirectory> Get(List<long> ids);
    
    /// <summary>
    /// Получение корневой директории пользователя
    /// </summary>
    /// <param name="directoryType">Тип корневой директории</param>
    /// <returns>Корневая директория, идентификаторы родительских директорий</returns>
    List<DocumentDirectory> Get(DirectoryType directoryType);
    
    /// <summary>
    /// Получение корневой директории организации (все в Юр. Отделе)
    /// </summary>
    /// <param name="customerId">Идентификатор организации</param>
    /// <param name="directoryType">Тип корневой директории</param>
    /// <returns>Корневая директория, идентификаторы родительских директорий</returns>
    DocumentDirectory GetOrganizationDirectory(long customerId, DirectoryType directoryType);

    /// <summary>
    /// Получение корневой директории пользователя
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <param name="directoryType">Тип корневой директории</param>
    /// <returns>Корневая директория, идентификаторы родительских директорий</returns>
    DocumentDirectory GetUserDirectory(long userId, DirectoryType directoryType);

    /// <summary>
    /// Получает корневые директории пользователей организации
    /// </summary>
    /// <param name="customerId">Идентификатор организации</param>
    /// <param name="directoryType">Тип корневой директории</param>
    /// <returns>Корневые директории, идентификаторы родительских директорий</returns>
    List<DocumentDirectory> GetUserDirectoriesByCustomer(long customerId, DirectoryType directoryType);

    List<DocumentDirectory> Get(string name, long userId);
    
    List<DirectoryShortParent> GetParents(List<long> ids);
    
    List<DocumentDirectory> Save(List<DocumentDirectory> items);
    
    List<DocumentDirectory> GetAllRoots();
    
    /// <summary>
    /// Paged by count and offset over directories whose size is null.
    /// </summary>
    List<long> GetAllNullSize(int count, int offset);
    
    /// <summary>
    /// Ancestors of one directory; the result may be empty for a root.
    /// </summary>
    ICollection<long> GetAllParents(long id);
    
    List<DocumentDirectory> Get(GetDocumentDirectory request);
    
    void UpdateTimestamp(long id);

    /// <summary>
    /// Checks name uniqueness within one parent only.
    /// </summary>
    bool IsExists(long parentId, string name);
    
    /// <summary>
    /// Null parentId and ownerId widen the search beyond one parent or owner.
    /// </summary>
    DocumentDirectory GetExists(long? parentId, string name, long? ownerId = null);
    
    /// <summary>
    /// Copies the root directories for a new owner in an organization.
    /// </summary>
    List<DocumentDirectory> Copy(long ownerId, int customerId);
    
    void Delete(long id, long ownerId);

    /// <summary>
    /// Поиск каталогов
    /// </summary>
    /// <param name="request">Параметры запроса</param>
    /// <returns>Каталоги</returns>
    List<DocumentDirectory> Search(GetDocumentDirectory request);

    /// <summary>
    /// Records when the user read the directory; readDate is stored as given.
    /// </summary>
    void MarkAsRead(long id, User user, DateTime readDate);

    /// <summary>
    /// MarkAsHasRights and UnMarkAsHasRights set the same flag to opposite values.
    /// </summary>
    void MarkAsHasRights(List<long> ids);

    void UnMarkAsHasRights(List<long> ids);

    /// <summary>
    /// Ресурсоёмкий метод, API метод отсутствует
    /// </summary>
    void ChangeOwner(List<long> ids, long ownerId, long? parentId);

    void ChangeOwner(DocumentDirectory directory);
    
    /// <summary>
    /// Sets the stored size to the given value.
    /// </summary>
    void ChangeSize(long id, long size);
    DocumentDirectory GetRoot(long id);
    /// <summary>
    /// Result is keyed by the requested directory id, mapped to its root.
    /// </summary>
    Dictionary<long,DocumentDirectory> GetRoots(ICollection<long> ids);
}
