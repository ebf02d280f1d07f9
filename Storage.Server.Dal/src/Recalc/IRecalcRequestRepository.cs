using System;
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Recalc;

/// <summary>
/// Кандидаты на пересчёт для объектов размера/метрик. Только mark-технически, без расчётов.
/// </summary>
public interface IRecalcRequestRepository
{
    /// <summary>
    /// Создать запрос на пересчёт (или обновить существующий).
    /// </summary>
    /// <returns>
    /// True - запрос в очереди возьмет воркер. False - запрос уже выполняется почти наверняка.
    /// </returns>
    bool TryRequest(RecalcEntityType type, long entityId, TimeSpan staleAfter);

    /// <summary>
    /// Удалить кандидата
    /// </summary>
    void Complete(RecalcEntityType type, long entityId);
}

/// <summary>
/// Вид сущности в recalc_requests.
/// </summary>
public enum RecalcEntityType : short
{
    /// <summary>
    /// Каталог.
    /// </summary>
    DirectorySize = 1,
    
    /// <summary>
    /// Клиент.
    /// </summary>
    CustomerMetrics = 2,
}
