using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Server.Dal.Federation;

/// <summary>
/// Журнал изменений федерации.
/// </summary>
public interface IFederationChangeLogRepository
{
    /// <summary>
    /// Записывает строку журнала.
    /// </summary>
    Task<long> AppendAsync(FederationChangeLogEntity change, CancellationToken cancellationToken = default);

    /// <summary>
    /// Возвращает изменения журнала с id, больше переданного.
    /// </summary>
    /// <param name="sinceId">Id последнего отданного изменения (0 — с самого начала).</param>
    /// <param name="limit">Максимальное число строк.</param>
    /// <param name="customerIds">Клиенты, чьи изменения отдаются.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task<IReadOnlyList<FederationChangeLogEntity>> GetSinceAsync(long sinceId, int limit, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Возвращает изменения журнала, относящиеся к безопасности, с id, больше переданного.
    /// </summary>
    /// <param name="sinceId">Id последнего обработанного изменения (0 — с начала).</param>
    /// <param name="limit">Максимальное число строк.</param>
    /// <param name="customerIds">Клиенты, чьи изменения отдаются.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task<IReadOnlyList<FederationChangeLogEntity>> GetSecuritySinceAsync(long sinceId, int limit, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Возвращает идентификаторы клиента <paramref name="rootCustomerId"/> и всех его дочерних клиентов.
    /// </summary>
    Task<IReadOnlyList<long>> GetCustomerSubtreeIdsAsync(int rootCustomerId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Возвращает максимальный <c>Id</c> журнала изменений или 0, если журнал пуст.
    /// </summary>
    Task<long> GetMaxIdAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Возвращает минимальный <c>Id</c> записи журнала, не удалённой <see cref="DeleteOlderThanAsync"/>.
    /// </summary>
    Task<long> GetMinRetainedIdAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Удаляет записи журнала изменений старше пороговой даты. Возвращает количество удалённых записей.
    /// </summary>
    Task<int> DeleteOlderThanAsync(DateTime threshold, int batchSize, CancellationToken cancellationToken = default);
}
