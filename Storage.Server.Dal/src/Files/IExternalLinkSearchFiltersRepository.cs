using System.Collections.Generic;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

/// <summary>
/// Saved search filters for external links, owned by one user.
/// </summary>
public interface IExternalLinkSearchFiltersRepository
{
    /// <summary>
    /// Получает список сохранённых фильтров поиска пользователя
    /// </summary>
    /// <param name="userId">Идентификатор пользователя</param>
    /// <returns>Список сохранённых фильтров поиска</returns>
    List<ExternalLinkSearchFilterRecord> GetList(long userId);

    /// <summary>
    /// Сохраняет фильтр используемый при поиске ссылок.
    /// Запись фильтра хранится в сохранённых фильтрах поиска.
    /// </summary>
    /// <param name="record">Запись фильтра поиска</param>
    /// <returns>Идентификатор записи</returns>
    long Save(ExternalLinkSearchFilterRecord record);

    /// <summary>
    /// Удаляет сохранённый фильтр используемый при поиске ссылок.
    /// </summary>
    /// <param name="id">Идентификатор сохранённого фильтра</param>
    /// <param name="userId">Идентификатор пользователя</param>
    void Delete(long id, long userId);
}
