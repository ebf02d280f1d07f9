using System.Collections.Generic;

namespace Storage.Server.Dal.Files;

/// <summary>
/// Closure-style hierarchy: each directory is stored with all its ancestors, not only its parent.
/// </summary>
public interface IDirectoryHierarchyRepository
{
    /// <summary>
    /// Возвращает ID каталогов, не имеющих родительского каталога среди запрашиваемых
    /// </summary>
    /// <param name="ids">Список ID каталогоы</param>
    /// <returns>Список ID каталогов, которые не являются потомками других запрашиваемых каталогов</returns>
    List<long> GetChildren(List<long> ids);
    
    /// <summary>
    /// Возвращает ID всех потомков каталога 
    /// </summary>
    /// <param name="id">ID каталога</param>
    /// <returns>Список ID дочерних каталогов</returns>
    List<long> GetChildren(long id);
    
    /// <summary>
    /// Добавление данных о иерархии каталогов
    /// </summary>
    /// <param name="id">ID каталога</param>
    /// <param name="parentIds">ID всех родителей каталога, включая родителя каталога</param>
    void Add(long id, List<long> parentIds);
    
    /// <summary>
    /// Удаление данных об иерархии файлов
    /// </summary>
    /// <param name="id">ID каталога</param>
    void Remove(long id);
    
    /// <summary>
    /// Возвращает всех родителей родительского каталога 
    /// </summary>
    /// <param name="id">ID родительского каталога</param>
    /// <returns>Список родительских каталогов</returns>
    List<long> GetParents(long id);

    /// <summary>
    /// Возвращает всех родителей родительских каталогов
    /// </summary>
    /// <param name="ids">ID родительских каталогов</param>
    /// <returns>Список каталогов-родителей</returns>
    List<long> GetParents(List<long> ids);

    /// <summary>
    /// Обновление родителей для дочерних каталогов
    /// </summary>
    /// <param name="ids">ID каталогов родителей</param>
    /// <param name="parentId">ID изменяемого каталога</param>
    void UpdateParents(List<long> ids, long parentId);
}
