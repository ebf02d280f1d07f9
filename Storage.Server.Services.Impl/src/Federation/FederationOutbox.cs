/*
 * Records outgoing federation changes for users, roles, customers and contacts by bumping an
 * entity's version and appending a change-log row. The four public Record methods pass straight
 * into RecordAsync, which writes nothing until this server's own record exists. SeedExistingAsync
 * backfills by asking the outbox repository, per entity type, for ids of its own unpublished rows
 * and recording each as a non-security Insert. Both paths read the self server record, so every
 * recorded id costs one extra lookup.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services.Federation;

namespace Storage.Server.Services.Impl.Federation;

/// <summary>
/// Запись исходящих изменений: поднимает версию сущности и пишет строку в журнал изменений.
/// </summary>
public sealed class FederationOutbox : IFederationOutbox
{
    /// <summary>
    /// Used only to look up this server's own record, which gates both recording and seeding.
    /// </summary>
    private readonly IFederationServerRepository _serverRepository;
    /// <summary>
    /// Bumps per-type versions and lists own unpublished ids for seeding.
    /// </summary>
    private readonly IFederationOutboxRepository _outboxRepository;
    private readonly IFederationChangeLogRepository _changeLogRepository;
    private readonly ILogger<FederationOutbox> _logger;

    public FederationOutbox(IFederationServerRepository serverRepository,
        IFederationOutboxRepository outboxRepository,
        IFederationChangeLogRepository changeLogRepository,
        ILogger<FederationOutbox> logger)
    {
        _serverRepository = serverRepository;
        _outboxRepository = outboxRepository;
        _changeLogRepository = changeLogRepository;
        _logger = logger;
    }

    /// <summary>
    /// Each wrapper only fixes the entity type; the returned task completes normally even when
    /// RecordAsync writes nothing.
    /// </summary>
    public Task RecordUserChangeAsync(long userId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken = default)
        => RecordAsync(FederationEntityType.User, userId, action, isSecurity, cancellationToken);

    public Task RecordRoleChangeAsync(long roleId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken = default)
        => RecordAsync(FederationEntityType.Role, roleId, action, isSecurity, cancellationToken);

    public Task RecordCustomerChangeAsync(long customerId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken = default)
        => RecordAsync(FederationEntityType.Customer, customerId, action, isSecurity, cancellationToken);

    public Task RecordContactChangeAsync(long contactId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken = default)
        => RecordAsync(FederationEntityType.Contact, contactId, action, isSecurity, cancellationToken);

    public async Task<int> SeedExistingAsync(CancellationToken cancellationToken = default)
    {
        // Бэкфилл имеет смысл только после того, как сервер зарегистрирован в мэш-сети.
        var self = await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);
        // With no self record the backfill returns 0 before any outbox query runs.
        if (self is null)
            return 0;

        // Порядок: контрагенты → роли → пользователи → контакты.
        var seeded = 0;
        // Types are seeded strictly one after another in this order, each awaited before the next
        // starts.
        seeded += await SeedTypeAsync(FederationEntityType.Customer, cancellationToken).ConfigureAwait(false);
        seeded += await SeedTypeAsync(FederationEntityType.Role, cancellationToken).ConfigureAwait(false);
        seeded += await SeedTypeAsync(FederationEntityType.User, cancellationToken).ConfigureAwait(false);
        seeded += await SeedTypeAsync(FederationEntityType.Contact, cancellationToken).ConfigureAwait(false);

        // A run that finds nothing to seed logs nothing.
        if (seeded > 0)
            _logger.LogInformation("Federation outbox: бэкфилл застамповал {Count} сущностей", seeded);

        return seeded;
    }

    private async Task<int> SeedTypeAsync(FederationEntityType entityType, CancellationToken cancellationToken)
    {
        // Сразу берём идентификаторы своих неопубликованных строк одним запросом.
        IReadOnlyList<long> ids = await _outboxRepository.GetOwnUnpublishedIdsAsync(entityType, cancellationToken).ConfigureAwait(false);

        var count = 0;
        foreach (var id in ids)
        {
            // Cancellation ends the loop between ids and returns the partial count without
            // throwing; the later types in SeedExistingAsync then stop at their first id.
            if (cancellationToken.IsCancellationRequested)
                break;

            switch (entityType)
            {
                case FederationEntityType.User:
                    // Going through the public wrapper means RecordAsync repeats the self-server
                    // check for every id.
                    await RecordUserChangeAsync(id, FederationChangeAction.Insert, isSecurity: false, cancellationToken).ConfigureAwait(false);
                    break;
                case FederationEntityType.Role:
                    await RecordRoleChangeAsync(id, FederationChangeAction.Insert, isSecurity: false, cancellationToken).ConfigureAwait(false);
                    break;
                case FederationEntityType.Customer:
                    await RecordCustomerChangeAsync(id, FederationChangeAction.Insert, isSecurity: false, cancellationToken).ConfigureAwait(false);
                    break;
                case FederationEntityType.Contact:
                    await RecordContactChangeAsync(id, FederationChangeAction.Insert, isSecurity: false, cancellationToken).ConfigureAwait(false);
                    break;
            }
            // The count grows for every id visited, including ids that RecordAsync skipped because
            // the entity was not found, so the total counts attempts rather than appended rows.
            count++;
        }

        return count;
    }

    /// <summary>
    /// The version is bumped before the change-log row is appended; the row's version is the one
    /// returned by that bump.
    /// </summary>
    private async Task RecordAsync(FederationEntityType entityType, long entityId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken)
    {
        // Пока своей записи о сервере нет, изменения не записываются.
        if (await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false) is null)
            return;

        FederationVersionResult? result;
        switch (entityType)
        {
            case FederationEntityType.User:
                result = await _outboxRepository.BumpUserVersionAsync(entityId, cancellationToken).ConfigureAwait(false);
                break;
            case FederationEntityType.Role:
                result = await _outboxRepository.BumpRoleVersionAsync(entityId, cancellationToken).ConfigureAwait(false);
                break;
            case FederationEntityType.Customer:
                result = await _outboxRepository.BumpCustomerVersionAsync(entityId, cancellationToken).ConfigureAwait(false);
                break;
            case FederationEntityType.Contact:
                result = await _outboxRepository.BumpContactVersionAsync(entityId, cancellationToken).ConfigureAwait(false);
                break;
            // An unknown entity type takes the same warning-and-skip path as a missing entity.
            default:
                result = null;
                break;
        }

        // A null result means nothing is appended and no exception is raised; the caller cannot
        // tell a skipped change from a recorded one.
        if (result is null)
        {
            _logger.LogWarning("Federation outbox: сущность {EntityType}/{EntityId} не найдена, запись пропущена", entityType, entityId);
            return;
        }

        // Uid, Version and CustomerId come from the bump result, while type, id, action and the
        // security flag come from the caller; for example, RecordRoleChangeAsync(7, Update, true)
        // appends a Role row with EntityId 7, Action Update, IsSecurity true and the bumped
        // version.
        await _changeLogRepository.AppendAsync(new FederationChangeLogEntity
        {
            Uid = result.Uid,
            EntityType = entityType,
            EntityId = entityId,
            Action = action,
            Version = result.Version,
            IsSecurity = isSecurity,
            CustomerId = result.CustomerId,
        }, cancellationToken).ConfigureAwait(false);
    }
}
