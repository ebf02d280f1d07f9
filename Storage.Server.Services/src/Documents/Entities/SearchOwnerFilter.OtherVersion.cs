using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Фильтр по владельцу документов.
/// </summary>
public enum SearchOwnerFilter
{
    /// <summary>
    /// Все владельцы
    /// </summary>
    All,
    /// <summary>
    /// Только текущий пользователь
    /// </summary>
    OnlyMe,
    /// <summary>
    /// Все, кроме текущего пользователя
    /// </summary>
    ExceptMe,
    /// <summary>
    /// Выбранные пользователи
    /// </summary>
    SpecificUser
}

/// <summary>
/// Расширения для работы с фильтром по владельцам.
/// </summary>
public static class SearchOwnerFilterExtensions
{
    /// <summary>
    /// Возвращает список идентификаторов владельцев, которых нужно включить в фильтр.
    /// Если текущий пользователь должен быть исключен, возвращается пустой список.
    /// </summary>
    /// <param name="owner">Фильтр по владельцу</param>
    /// <param name="userId">Идентификатор текущего пользователя</param>
    /// <param name="ownerIds">Список идентификаторов владельцев</param>
    /// <returns>Список идентификаторов владельцев для включения в фильтр</returns>
    public static List<long> GetIncludedOwnerIds(this SearchOwnerFilter owner, long userId, IEnumerable<long> ownerIds)
    {
        // All and ExceptMe include no one, so an empty list means no inclusion filter, not no
        // match. SpecificUser removes duplicates and turns a null list into an empty one.
        return owner switch
        {
            SearchOwnerFilter.OnlyMe => new List<long> { userId },
            SearchOwnerFilter.SpecificUser => ownerIds?.Distinct().ToList() ?? new List<long>(0),
            _ => new List<long>(0)
        };
    }

    /// <summary>
    /// Возвращает список идентификаторов владельцев, которых нужно исключить.
    /// </summary>
    public static List<long> GetExcludedOwnerIds(this SearchOwnerFilter owner, long userId)
    {
        // Only ExceptMe excludes anyone. Every other filter gets an empty list, so no exclusion is
        // applied.
        if (owner != SearchOwnerFilter.ExceptMe)
        {
            return new List<long>(0);
        }

        return new List<long>(1) { userId };
    }
}
