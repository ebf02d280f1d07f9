using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Server.Dal.Federation;

/// <summary>
/// Применение к локальной БД снимков сущностей, полученных от партнёрских серверов.
/// </summary>
public interface IFederationApplyRepository
{
    /// <summary>
    /// Применяет снимок пользователя.
    /// </summary>
    /// <param name="snapshot">Снимок пользователя с партнёрского сервера.</param>
    /// <param name="homeServerId">Локальный идентификатор домашнего сервера пользователя.</param>
    /// <param name="customerId">Локальный идентификатор клиента, в который входит пользователь.</param>
    /// <param name="ignoreVersion">Применить без проверки версии.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task ApplyUserAsync(FederatedUserSnapshot snapshot, long homeServerId, int customerId, bool ignoreVersion = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Обеспечивает существование дочернего клиента с указанным <paramref name="uid"/>.
    /// </summary>
    /// <param name="uid">UID клиента с партнёрского сервера.</param>
    /// <param name="parentCustomerId">Родительский клиент.</param>
    /// <param name="title">Название клиента.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Идентификатор клиента либо <c>null</c>.</returns>
    Task<int?> EnsureFederatedChildCustomerAsync(Guid uid, int parentCustomerId, string title, CancellationToken cancellationToken = default);

    /// <summary>
    /// Применяет снимок роли.
    /// </summary>
    /// <param name="snapshot">Снимок роли с партнёрского сервера.</param>
    /// <param name="homeServerId">Локальный идентификатор домашнего сервера роли.</param>
    /// <param name="customerId">Локальный идентификатор клиента, в котором находится роль.</param>
    /// <param name="ignoreVersion">Применить без проверки версии.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task ApplyRoleAsync(FederatedRoleSnapshot snapshot, long homeServerId, int customerId, bool ignoreVersion = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Применяет снимок клиента.
    /// </summary>
    /// <param name="snapshot">Снимок клиента с партнёрского сервера.</param>
    /// <param name="homeServerId">Локальный идентификатор домашнего сервера клиента.</param>
    /// <param name="ignoreVersion">Применить без проверки версии.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <param name="defaultParentId">Родитель, назначаемый при создании клиента.</param>
    Task ApplyCustomerAsync(FederatedCustomerSnapshot snapshot, long homeServerId, bool ignoreVersion = false, CancellationToken cancellationToken = default, int? defaultParentId = null);

    /// <summary>
    /// Применяет снимок контакта.
    /// </summary>
    /// <param name="snapshot">Снимок контакта с партнёрского сервера.</param>
    /// <param name="homeServerId">Локальный идентификатор домашнего сервера контакта.</param>
    /// <param name="ignoreVersion">Применить без проверки версии.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task ApplyContactAsync(FederatedContactSnapshot snapshot, long homeServerId, bool ignoreVersion = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Массово применяет снимки пользователей.
    /// </summary>
    /// <param name="snapshots">Снимки пользователей партнёрского сервера.</param>
    /// <param name="homeServerId">Локальный идентификатор домашнего сервера.</param>
    /// <param name="customerId">Локальный идентификатор клиента, в который входят пользователи.</param>
    /// <param name="ignoreVersion">Применить без проверки версии.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task ApplyUsersAsync(IReadOnlyList<FederatedUserSnapshot> snapshots, long homeServerId, int customerId, bool ignoreVersion = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Массово применяет снимки ролей.
    /// </summary>
    /// <param name="snapshots">Снимки ролей партнёрского сервера.</param>
    /// <param name="homeServerId">Локальный идентификатор домашнего сервера.</param>
    /// <param name="customerId">Локальный идентификатор клиента, которому принадлежат роли.</param>
    /// <param name="ignoreVersion">Применить без проверки версии.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task ApplyRolesAsync(IReadOnlyList<FederatedRoleSnapshot> snapshots, long homeServerId, int customerId, bool ignoreVersion = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Массово применяет снимки клиентов.
    /// </summary>
    /// <param name="snapshots">Снимки клиентов партнёрского сервера.</param>
    /// <param name="homeServerId">Локальный идентификатор домашнего сервера.</param>
    /// <param name="ignoreVersion">Применить без проверки версии.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <param name="defaultParentId">Родитель, назначаемый при создании клиента.</param>
    Task ApplyCustomersAsync(IReadOnlyList<FederatedCustomerSnapshot> snapshots, long homeServerId, bool ignoreVersion = false, CancellationToken cancellationToken = default, int? defaultParentId = null);

    /// <summary>
    /// Массово применяет снимки контактов.
    /// </summary>
    /// <param name="snapshots">Снимки контактов партнёрского сервера.</param>
    /// <param name="homeServerId">Локальный идентификатор домашнего сервера.</param>
    /// <param name="ignoreVersion">Применить без проверки версии.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task ApplyContactsAsync(IReadOnlyList<FederatedContactSnapshot> snapshots, long homeServerId, bool ignoreVersion = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Применяет к локальной БД удаление подзаписи.
    /// </summary>
    /// <param name="entityType">Вид подзаписи, например <see cref="FederationEntityType.Membership"/> или <see cref="FederationEntityType.Acl"/>.</param>
    /// <param name="uid">UID подзаписи.</param>
    /// <param name="version">Версия удаления.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task TombstoneAsync(FederationEntityType entityType, Guid uid, long version, CancellationToken cancellationToken = default);

    /// <summary>
    /// Возвращает состояния аватаров реплик с указанными UID.
    /// </summary>
    Task<IReadOnlyList<FederationReplicaAvatarState>> GetReplicaAvatarStatesAsync(long homeServerId, IReadOnlyCollection<Guid> uids, CancellationToken cancellationToken = default);

    /// <summary>
    /// Помечает указанный ключ аватара пользователя-реплики запрошенным.
    /// </summary>
    /// <returns><c>true</c> — пометку выполнил этот вызов; иначе <c>false</c>.</returns>
    Task<bool> RequestReplicaAvatarAsync(long userId, string avatarKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Фиксирует результат догрузки аватара пользователя-реплики по запрошенному ключу.
    /// </summary>
    Task CompleteReplicaAvatarAsync(long userId, string requestedKey, bool success, CancellationToken cancellationToken = default);

    /// <summary>
    /// Помечает удалёнными записи заданного вида с домашнего сервера <paramref name="homeServerId"/>,
    /// uid которых отсутствуют в <paramref name="keepUids"/>.
    /// </summary>
    /// <param name="entityType">Вид сущности.</param>
    /// <param name="homeServerId">Домашний сервер, чьи сущности попадают под проверку.</param>
    /// <param name="keepUids">UID, которые остаются в локальной базе без изменений.</param>
    /// <param name="keepCustomerId">Клиент, записи которого сохраняются.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    /// <returns>Количество помеченных как удалённые записей.</returns>
    Task<int> TombstoneMissingAsync(FederationEntityType entityType, long homeServerId, IReadOnlyCollection<Guid> keepUids, int? keepCustomerId, CancellationToken cancellationToken = default);
}
