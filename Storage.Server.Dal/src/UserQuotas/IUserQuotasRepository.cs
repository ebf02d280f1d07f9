using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserQuotas.Entities;

namespace Storage.Server.Dal.UserQuotas;

/// <summary>
/// Quotas, their assignment to users, and per-user and per-customer storage metrics.
/// </summary>
public interface IUserQuotasRepository
{
    UserQuota Add(UserQuota quota);

    UserQuota Update(UserQuota quota);

    void Delete(long id);

    UserQuota GetById(long id);

    IEnumerable<UserQuota> GetAll();

    /// <summary>
    /// Квота по умолчанию для клиента.
    /// </summary>
    UserQuota GetDefaultByCustomer(int customerId);

    /// <summary>
    /// ID пользователей для батч-пересчёта квоты: id после afterUserId, не более limit.
    /// </summary>
    IReadOnlyList<long> GetAffectedUserIds(long quotaId, int customerId, long afterUserId, int limit);

    /// <summary>
    /// sortBy and sortDirection default to null, which leaves the sorting to the implementation.
    /// </summary>
    Task<IEnumerable<UserQuota>> GetListAsync(ICollection<int> customerIds, int count, int offset, string query, string sortBy = null, string sortDirection = null);

    /// <summary>
    /// Uses the same customers and query as GetListAsync, so both count the same rows.
    /// </summary>
    Task<int> GetListCountAsync(ICollection<int> customerIds, string query);

    /// <summary>
    /// Counts users per quota, limited to the given customers.
    /// </summary>
    IEnumerable<CounterContainer<long>> GetUsersCount(ICollection<long> ids, ICollection<int> customerIds);

    void SetUserQuota(long quotaId, long userId);

    /// <summary>
    /// Батч-вариант SetUserQuota: назначает квоту сразу всему набору пользователей.
    /// </summary>
    void SetUserQuotas(long quotaId, IReadOnlyCollection<long> userIds);

    /// <summary>
    /// Для переданных пользователей возвращает карту UserId -> StorageId непосредственного
    /// хранилища.
    /// </summary>
    IReadOnlyDictionary<long, long?> GetDirectStorageIds(IReadOnlyCollection<long> userIds);

    /// <summary>
    /// Returns the stored metrics; RecalcMetricsForCustomer recomputes the customer figures.
    /// </summary>
    UserMetrics GetMetricsByUser(long userId);

    CustomerQuotaMetrics GetMetricsByCustomer(int customerId);

    void RecalcMetricsForCustomer(int customerId);

    /// <summary>
    /// Сохранение метрик пользователя.
    /// </summary>
    UserMetrics SaveMetrics(UserMetrics metrics);

    /// <summary>
    /// Folders in excludeFolders are left out of the sums.
    /// </summary>
    UserMetrics GetDocumentMetrics(long userId, ICollection<long> excludeFolders);

    /// <summary>
    /// Сумма размеров файлов, которыми владеет указанный владелец (User/Project/...).
    /// </summary>
    long GetFilesSize(long ownerId);

    /// <summary>
    /// Clears the user's quota assignment.
    /// </summary>
    void DeleteQuotaFromUser(long userId);

    /// <summary>
    /// Returns the ids of users among userIds whose quota is larger than size.
    /// </summary>
    IEnumerable<long> GetUsersWithLargeQuota(ICollection<long> userIds, long size);
}
