using Storage.Server.Dal.FileGroups.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.FileGroups;

/// <summary>
/// Groups of files; deletion records who made the change.
/// </summary>
public interface IFileGroupsRepository
{
    /// <summary>
    /// Добавление группы файлов
    /// </summary>
    /// <param name="group">Новая группа файлов</param>
    /// <returns>Обновлённая группа</returns>
    FileGroup Add(FileGroup group);

    /// <summary>
    /// Обновление группы файлов
    /// </summary>
    /// <param name="group">Обновлённая группа</param>
    /// <returns>Обновлённая группа</returns>
    FileGroup Update(FileGroup group);

    /// <summary>
    /// Удаление группы файлов
    /// </summary>
    /// <param name="id">Идентификатор группы</param>
    /// <param name="updatedBy">Пользователь обновивший группу</param>
    void Delete(long id, long? updatedBy);

    /// <summary>
    /// Возвращает группу файлов по идентификатору
    /// </summary>
    /// <param name="id">Идентификатор группы</param>
    /// <returns>Группа файлов</returns>
    FileGroup Get(long id);

    /// <summary>
    /// Возвращает все группы файлов
    /// </summary>
    /// <param name="customerIds">Идентификаторы организаций</param>
    /// <returns>Список групп файлов</returns>
    IEnumerable<FileGroup> GetList(List<int> customerIds);
    
    /// <summary>
    /// Returns groups by id without the organization filter that GetList applies.
    /// </summary>
    IEnumerable<FileGroup> GetByIds(List<long> ids);
}
