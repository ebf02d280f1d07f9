using System.Collections.Generic;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Результат вычисления области поиска
/// </summary>
public sealed class DocumentSearchScope
{
    /// <summary>
    /// Рекурсивный список директорий, которые удовлетворяют данной области поиска
    /// </summary>
    public List<long> DirectoryIds { get; set; } = new(0);

    /// <summary>
    /// Все типы доступных директорий, которые удовлетворяют данной области поиска
    /// </summary>
    public DirectoryType ComputedScopeTypes { get; set; }

    /// <summary>
    /// Поиск без ограничений по директориям
    /// </summary>
    /// <remarks>
    /// Используется в режиме поиска «Везде» для суперадмина.
    /// </remarks>
    public bool IsUnbounded { get; set; }

    /// <summary>
    /// Возвращает признак того, что директории поиска не заданы
    /// </summary>
    public bool IsEmpty => !IsUnbounded && !DiffEntitiesExtensions.FastAny(DirectoryIds) && ComputedScopeTypes == 0;
}
