using Microsoft.Extensions.Logging;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails.Tasks;

/// <summary>
/// Координатор карты почтовых обработок.
/// <para>Каждый цикл:
/// обновляются агрегаты (<see cref="IEmailTasksMapRepository.RefreshStatsAsync"/>),
/// затем синхронизируются привязки почтовых ящиков к процессингам
/// (<see cref="IEmailTasksMapRepository.SyncBindingsAsync"/>),
/// затем свободные ящики раскладываются поровну (<see cref="IEmailTasksMapRepository.AssignAsync"/>).
/// </para>
/// <para>Удаление папок выполняет отдельный обработчик <see cref="EmailFolderDeleteRecovery"/>.</para>
/// </summary>
public sealed class EmailTasksCoordinator
{
    private readonly IEmailTasksMapRepository _repository;
    private readonly ISessionProvider _sessionProvider;
    private readonly EmailTasksOptions _options;
    private readonly ILogger<EmailTasksCoordinator> _logger;
    private readonly EmailFolderDeleteRecovery _folderDeleteRecovery;

    public EmailTasksCoordinator(
        IEmailTasksMapRepository repository,
        ISessionProvider sessionProvider,
        EmailTasksOptions options,
        ILogger<EmailTasksCoordinator> logger,
        EmailFolderDeleteRecovery folderDeleteRecovery)
    {
        _repository = repository;
        _sessionProvider = sessionProvider;
        _options = options;
        _logger = logger;
        _folderDeleteRecovery = folderDeleteRecovery;
    }

    public async Task CoordinateAsync(CancellationToken cancellationToken)
    {
        // One database session serves the whole cycle; the folder-delete handler runs after it
        // with its own.
        using var ctx = _sessionProvider.Get(null);

        var (updated, deleted) = await _repository.RefreshStatsAsync(
            _options.MaxSmtpTryCount, _options.MaxImapTryCount, ctx, cancellationToken).ConfigureAwait(false);

        // Bindings are synced before distribution so that mailboxes already bound are not handed
        // out again.
        var rebound = await _repository.SyncBindingsAsync(ctx, cancellationToken).ConfigureAwait(false);
        var distributed = await DistributeAsync(ctx, cancellationToken).ConfigureAwait(false);
        if ((updated > 0 || deleted > 0 || rebound > 0 || distributed > 0) && _logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Карта почтовых задач: обновлено {Updated}, удалено {Deleted}, привязок из LockStat {Rebound}, распределено {Assigned}", updated, deleted, rebound, distributed);
        }

        await _folderDeleteRecovery.RunIfDueAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Раскладывает порцию неназначенных ящиков по живым процессингам и назначает их.
    /// </summary>
    private async Task<int> DistributeAsync(ISessionContext ctx, CancellationToken cancellationToken)
    {
        // At most AssignmentBatchSize mailboxes per cycle; the rest wait for later cycles.
        var unbound = await _repository.GetUnboundAsync(_options.AssignmentBatchSize, ctx, cancellationToken).ConfigureAwait(false);
        if (unbound.Count == 0)
        {
            return 0;
        }

        var processes = await _repository.GetProcessLoadsAsync(ctx, cancellationToken).ConfigureAwait(false);
        // With no live processing nodes nothing is assigned and the mailboxes stay unbound until a
        // later cycle.
        if (processes.Count == 0)
        {
            if (_logger.IsEnabled(LogLevel.Warning))
            {
                _logger.LogWarning("Нет живых процессингов для распределения {Count} почтовых ящиков", unbound.Count);
            }
            return 0;
        }

        Distribute(processes, unbound);
        // Assignment takes a lock for AssignmentLockSeconds; the return value counts what was
        // actually assigned, which may be fewer than were distributed.
        return await _repository.AssignAsync(unbound, TimeSpan.FromSeconds(_options.AssignmentLockSeconds), ctx, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Раскладывает неприсвоенные ящики по наименее загруженным процессингам.
    /// <see cref="EmailTasksMapItem.ProcessKey"/> проставляется в элементах; в БД ничего не пишется.
    /// </summary>
    /// <param name="processes">Процессинги с учётом состояния нагрузки.</param>
    /// <param name="mailboxes">Неприсвоенные почтовые ящики.</param>
    private static void Distribute(IReadOnlyList<EmailTasksProcessLoad> processes, IReadOnlyList<EmailTasksMapItem> mailboxes)
    {
        // Counts are copied so that the running tally does not change the loads passed in.
        var loads = processes.Select(p => new EmailTasksProcessLoad { ProcessKey = p.ProcessKey, MailboxCount = p.MailboxCount }).ToList();

        // Greedy: each mailbox goes to the current minimum. Loads 3 and 1 with four mailboxes end
        // at 4 and 4.
        foreach (var mailbox in mailboxes)
        {
            var target = FindLeastLoaded(loads);
            target.MailboxCount++;
            mailbox.ProcessKey = target.ProcessKey;
        }
    }

    /// <summary>
    /// Процессинг с наименьшим числом привязанных ящиков (при равенстве — первый по порядку).
    /// </summary>
    private static EmailTasksProcessLoad FindLeastLoaded(List<EmailTasksProcessLoad> loads)
    {
        // The caller ensures the list is not empty. Strict less-than keeps the earliest node on
        // ties.
        var target = loads[0];
        for (var i = 1; i < loads.Count; i++)
        {
            if (loads[i].MailboxCount < target.MailboxCount)
            {
                target = loads[i];
            }
        }

        return target;
    }
}
