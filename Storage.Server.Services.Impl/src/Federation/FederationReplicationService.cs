using System.Globalization;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services.Federation;

namespace Storage.Server.Services.Impl.Federation;

/// <summary>
/// Приём данных с партнёрских серверов федерации (pull).
///
/// Фоновый цикл (<see cref="ExecuteAsync"/>, его запускает хост) по интервалу собственной карточки заказчика
/// (PollSeconds) забирает ленту изменений каждого партнёра от курсора репликации и применяет снимки сущностей к локальной БД.
/// Ручной запуск (<see cref="SyncCustomerAsync"/>, задание «Синхронизировать» филиалов заказчика) проходит по
/// серверам заказчика с отчётом о прогрессе. Когда курсора ещё нет, журнал партнёра уже обрезан дальше курсора,
/// сменился входящий скоуп или запрошена полная синхронизация, сервер восстанавливается по снимку.
/// Один сервер обрабатывает только один держатель межэкземплярной блокировки.
/// </summary>
public sealed class FederationReplicationService
{
	private const int DefaultPollSeconds = 60;
	private const int ChangesPageSize = 500;
	private const int SnapshotPageSize = 500;
	private const int MaxAttempts = 3;
	private const int MaxErrorDetailLength = 500;
	private static readonly TimeSpan LoopTick = TimeSpan.FromSeconds(5);
	private static readonly TimeSpan LockWaitTimeout = TimeSpan.FromMinutes(2);
	private static readonly TimeSpan LockWaitStep = TimeSpan.FromSeconds(2);

	/// <summary>Порядок восстановления: клиенты раньше ролей и пользователей, контакты раньше пользователей.</summary>
	private static readonly FederationEntityType[] SnapshotOrder =
	[
		FederationEntityType.Customer,
		FederationEntityType.Role,
		FederationEntityType.Contact,
		FederationEntityType.User
	];

	private readonly IFederationServerRepository _serverRepository;
	private readonly IReplicationCursorRepository _cursorRepository;
	private readonly IFederationApplyRepository _applyRepository;
	private readonly IFederationApiClient _apiClient;
	private readonly ISingleRmqBus _bus;
	private readonly IConfiguration _configuration;
	private readonly ILogger<FederationReplicationService> _logger;

	/// <summary>Время следующего фонового опроса по Id сервера.</summary>
	private readonly Dictionary<long, DateTime> _nextPollAt = new();

	public FederationReplicationService(
		IFederationServerRepository serverRepository, IReplicationCursorRepository cursorRepository,
		IFederationApplyRepository applyRepository, IFederationApiClient apiClient, ISingleRmqBus bus,
		IConfiguration configuration, ILogger<FederationReplicationService> logger)
	{
		_serverRepository = serverRepository;
		_cursorRepository = cursorRepository;
		_applyRepository = applyRepository;
		_apiClient = apiClient;
		_bus = bus;
		_configuration = configuration;
		_logger = logger;
	}

	/// <summary>
	/// Фоновый цикл до отмены <paramref name="stoppingToken"/>: каждый неотключённый партнёр опрашивается раз в
	/// интервал собственной карточки своего заказчика. Сервер, занятый другим держателем или ждущий ручного запуска,
	/// пропускается до следующего интервала.
	/// </summary>
	public async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				var servers = await _serverRepository.GetAllAsync(stoppingToken).ConfigureAwait(false);
				var polled = new HashSet<long>();
				foreach (var server in servers)
				{
					if (server.IsSelf || server.State == FederationServerState.Disabled || string.IsNullOrEmpty(server.Endpoint))
					{
						continue;
					}

					polled.Add(server.Id);
					var now = DateTime.UtcNow;
					if (_nextPollAt.TryGetValue(server.Id, out var dueAt) && dueAt > now)
					{
						continue;
					}

					// The interval set on the own card of the partner's customer (PUT Federation/Self).
					var self = servers.FirstOrDefault(x => x.IsSelf && x.LinkedCustomerId == server.LinkedCustomerId);
					_nextPollAt[server.Id] = now.AddSeconds(self?.PollSeconds is > 0 ? self.PollSeconds.Value : DefaultPollSeconds);
					await PollServerAsync(server, stoppingToken).ConfigureAwait(false);
				}

				// Servers removed or disabled since the last pass lose their schedule.
				foreach (var id in _nextPollAt.Keys.Where(id => !polled.Contains(id)).ToList())
				{
					_nextPollAt.Remove(id);
				}
			}
			catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
			{
				break;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Federation: ошибка цикла репликации");
			}

			await Task.Delay(LoopTick, stoppingToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Синхронизирует все неотключённые серверы, привязанные к заказчику <paramref name="customerId"/>.
	/// <paramref name="full"/> — восстановление каждого сервера по снимку без проверки версий.
	/// Возвращает число серверов: синхронизированных, с ошибкой, занятых другим держателем, всего.
	/// </summary>
	public async Task<(int Synced, int Failed, int Busy, int Total)> SyncCustomerAsync(
		int customerId, bool full, Action<FederationSyncProgress> onProgress, CancellationToken cancellationToken,
		long taskId)
	{
		var servers = (await _serverRepository.GetByCustomerAsync(customerId, cancellationToken).ConfigureAwait(false))
			.Where(x => x.State != FederationServerState.Disabled && !string.IsNullOrEmpty(x.Endpoint))
			.ToList();

		var progress = new FederationSyncProgress { Stage = FederationSyncCodes.Stage.Syncing };
		var report = new ProgressReporter(progress, onProgress);
		var holder = BuildHolder(full ? FederationSyncCodes.Holder.Full : FederationSyncCodes.Holder.Incremental, taskId);
		int synced = 0, failed = 0, busy = 0;

		for (var i = 0; i < servers.Count; i++)
		{
			var server = servers[i];
			report.BeginServer(server.Name, i, servers.Count);

			await using var syncLock = await AcquireWaitingAsync(server, holder, report, cancellationToken).ConfigureAwait(false);
			if (syncLock is null)
			{
				busy++;
				report.SetStage(FederationSyncCodes.Stage.Busy);
				continue;
			}

			for (var attempt = 1; attempt <= MaxAttempts; attempt++)
			{
				report.SetAttempt(attempt, MaxAttempts);
				try
				{
					await SyncServerAsync(server, full, report, cancellationToken).ConfigureAwait(false);
					await _serverRepository.UpdateStateAsync(server.Id, FederationServerState.Active, DateTime.UtcNow, cancellationToken)
						.ConfigureAwait(false);
					synced++;
					break;
				}
				catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
				{
					_logger.LogWarning(ex, "Federation: синхронизация с сервером {Server} не удалась (попытка {Attempt})",
						server.Name, attempt);
					if (attempt < MaxAttempts)
					{
						report.SetStage(FederationSyncCodes.Stage.Retrying);
						await Task.Delay(LockWaitStep * attempt, cancellationToken).ConfigureAwait(false);
						continue;
					}

					failed++;
					var detail = ex.Message ?? string.Empty;
					progress.ErrorDetail = detail.Length > MaxErrorDetailLength ? detail[..MaxErrorDetailLength] : detail;
					await _serverRepository.UpdateStateAsync(server.Id, FederationServerState.Unreachable, server.LastContactAt,
						CancellationToken.None).ConfigureAwait(false);
				}
			}

			report.EndServer(i + 1, servers.Count);
		}

		return (synced, failed, busy, servers.Count);
	}

	/// <summary>
	/// Один фоновый проход по серверу: только под собственной блокировкой и если ручной запуск её не ждёт.
	/// </summary>
	private async Task PollServerAsync(FederationServerEntity server, CancellationToken cancellationToken)
	{
		if (await _serverRepository.IsSyncWaitRequestedAsync(server.Id, cancellationToken).ConfigureAwait(false))
		{
			return;
		}

		await using var syncLock = await _serverRepository
			.TryAcquireSyncLockAsync(server.Id, BuildHolder(FederationSyncCodes.Holder.Background, null), cancellationToken)
			.ConfigureAwait(false);
		if (syncLock is null)
		{
			return;
		}

		try
		{
			await SyncServerAsync(server, false, null, cancellationToken).ConfigureAwait(false);
			await _serverRepository.UpdateStateAsync(server.Id, FederationServerState.Active, DateTime.UtcNow, cancellationToken)
				.ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
		{
			_logger.LogWarning(ex, "Federation: сервер {Server} недоступен", server.Name);
			await _serverRepository.UpdateStateAsync(server.Id, FederationServerState.Unreachable, server.LastContactAt,
				CancellationToken.None).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Ручной запуск ждёт блокировку сервера до <see cref="LockWaitTimeout"/>, заявив ожидание, чтобы фоновый проход
	/// уступил; null — сервер так и остался занят.
	/// </summary>
	private async Task<IAsyncDisposable> AcquireWaitingAsync(FederationServerEntity server, string holder,
		ProgressReporter report, CancellationToken cancellationToken)
	{
		var syncLock = await _serverRepository.TryAcquireSyncLockAsync(server.Id, holder, cancellationToken).ConfigureAwait(false);
		if (syncLock is not null)
		{
			return syncLock;
		}

		await using var wait = await _serverRepository.TryAcquireSyncWaitAsync(server.Id, cancellationToken).ConfigureAwait(false);
		var deadline = DateTime.UtcNow + LockWaitTimeout;
		while (DateTime.UtcNow < deadline)
		{
			var current = await _serverRepository.GetSyncLockHolderAsync(server.Id, cancellationToken).ConfigureAwait(false);
			report.SetWaiting(ParseHolder(current));
			await Task.Delay(LockWaitStep, cancellationToken).ConfigureAwait(false);

			syncLock = await _serverRepository.TryAcquireSyncLockAsync(server.Id, holder, cancellationToken).ConfigureAwait(false);
			if (syncLock is not null)
			{
				report.SetStage(FederationSyncCodes.Stage.Syncing);
				return syncLock;
			}
		}

		return null;
	}

	/// <summary>
	/// Приводит реплику сервера к его текущему состоянию: по снимку, если он нужен, затем по ленте изменений от курсора.
	/// </summary>
	private async Task SyncServerAsync(FederationServerEntity server, bool full, ProgressReporter report,
		CancellationToken cancellationToken)
	{
		var customerId = server.ReplicaCustomerId ?? server.LinkedCustomerId
			?? throw new InvalidOperationException("Сервер " + server.Name + " не привязан к клиенту");
		var serviceKey = await ResolveServiceKeyAsync(server, cancellationToken).ConfigureAwait(false);
		if (string.IsNullOrEmpty(serviceKey))
		{
			throw new InvalidOperationException("Не задан сервис-ключ для сервера " + server.Name);
		}

		var cursor = await _cursorRepository.GetLastAppliedIdAsync(server.Id, cancellationToken).ConfigureAwait(false);
		var head = await _apiClient.GetChangesAsync(server.Endpoint, serviceKey, cursor, ChangesPageSize, server.Uid, cancellationToken)
			.ConfigureAwait(false) ?? new FederationChangesResponseDto();

		// Changes after the cursor that the peer no longer keeps can only be recovered from a snapshot.
		var restore = full || cursor == 0 || head.MinRetainedId > cursor + 1 || head.ScopeVersion != server.ImportScopeVersion;
		if (restore)
		{
			report?.SetStage(FederationSyncCodes.Stage.Restoring);
			cursor = await RestoreAsync(server, serviceKey, customerId, full, report, cancellationToken).ConfigureAwait(false);
			await _cursorRepository.SetLastAppliedIdAsync(server.Id, cursor, cancellationToken).ConfigureAwait(false);
			await _serverRepository.SetImportScopeVersionAsync(server.Id, head.ScopeVersion, cancellationToken).ConfigureAwait(false);
			head = null;
		}

		report?.SetStage(FederationSyncCodes.Stage.ApplyingChanges);
		var total = Math.Max(0, (head?.MaxId ?? cursor) - cursor);
		long done = 0;
		while (true)
		{
			var page = head ?? await _apiClient.GetChangesAsync(server.Endpoint, serviceKey, cursor, ChangesPageSize, server.Uid,
				cancellationToken).ConfigureAwait(false);
			head = null;
			var items = page?.Items?.Where(x => x.Id > cursor).OrderBy(x => x.Id).ToList() ?? [];
			if (items.Count == 0)
			{
				break;
			}

			total = Math.Max(total, page.MaxId - cursor + done);
			await ApplyChangesAsync(server, serviceKey, customerId, items, report, cancellationToken).ConfigureAwait(false);
			cursor = items[^1].Id;
			done += items.Count;
			await _cursorRepository.SetLastAppliedIdAsync(server.Id, cursor, cancellationToken).ConfigureAwait(false);
			report?.SetCurrent(null, done, total);

			// A background pass gives way between pages once a manual run waits for this server.
			if (!page.HasMore || (report is null &&
			                      await _serverRepository.IsSyncWaitRequestedAsync(server.Id, cancellationToken).ConfigureAwait(false)))
			{
				break;
			}
		}
	}

	/// <summary>
	/// Применяет страницу ленты: для каждой сущности (последнее изменение по UID) берёт у партнёра свежий снимок.
	/// Удаление подзаписей (членство, права) применяется как tombstone.
	/// </summary>
	private async Task ApplyChangesAsync(FederationServerEntity server, string serviceKey, int customerId,
		List<FederationChangeItemDto> items, ProgressReporter report, CancellationToken cancellationToken)
	{
		var latest = items
			.GroupBy(x => (x.EntityType, x.Uid))
			.Select(g => g.OrderBy(x => x.Id).Last())
			.OrderBy(x => x.Id)
			.ToList();

		foreach (var item in latest)
		{
			cancellationToken.ThrowIfCancellationRequested();
			var entityType = (FederationEntityType)item.EntityType;
			report?.Count(EntityCode(entityType), total: 1, applied: 0);

			if (entityType is FederationEntityType.Membership or FederationEntityType.Acl)
			{
				var action = (FederationChangeAction)item.Action;
				if (action is FederationChangeAction.Delete or FederationChangeAction.MembershipRemove or FederationChangeAction.AclRevoke)
				{
					await _applyRepository.TombstoneAsync(entityType, item.Uid, item.Version, cancellationToken).ConfigureAwait(false);
					report?.Count(EntityCode(entityType), total: 0, applied: 1);
				}

				continue;
			}

			var snapshot = await _apiClient.GetEntityAsync(server.Endpoint, serviceKey, item.EntityType, item.Uid, server.Uid,
				cancellationToken).ConfigureAwait(false);
			// The peer no longer offers the entity (outside the scope or unknown): nothing to apply.
			if (snapshot is null)
			{
				continue;
			}

			await ApplySnapshotsAsync(server, customerId, entityType, [snapshot], false, cancellationToken).ConfigureAwait(false);
			report?.Count(EntityCode(entityType), total: 0, applied: 1);
		}
	}

	/// <summary>
	/// Восстановление по снимку: все страницы каждого вида сущностей, затем пометка удалёнными тех реплик партнёра,
	/// которых в снимке нет. Возвращает позицию журнала партнёра, с которой продолжается лента.
	/// </summary>
	private async Task<long> RestoreAsync(FederationServerEntity server, string serviceKey, int customerId, bool ignoreVersion,
		ProgressReporter report, CancellationToken cancellationToken)
	{
		long? journalPosition = null;
		foreach (var entityType in SnapshotOrder)
		{
			var code = EntityCode(entityType);
			var keepUids = new HashSet<Guid>();
			long afterId = 0;
			long done = 0;
			while (true)
			{
				var batch = await _apiClient.GetSnapshotBatchAsync(server.Endpoint, serviceKey, (short)entityType, afterId,
					SnapshotPageSize, server.Uid, cancellationToken).ConfigureAwait(false);
				if (batch is null)
				{
					break;
				}

				// The first page fixes the journal position: changes made while paging come in again through the feed.
				journalPosition ??= batch.JournalMaxId;
				var entities = batch.Entities ?? [];
				if (afterId == 0)
				{
					report?.Count(code, total: batch.Total, applied: 0);
				}

				foreach (var entity in entities.Where(x => !IsTombstone(x)))
				{
					keepUids.Add(entity.Uid);
				}

				await ApplySnapshotsAsync(server, customerId, entityType, entities, ignoreVersion, cancellationToken).ConfigureAwait(false);
				done += entities.Count;
				report?.Count(code, total: 0, applied: entities.Count);
				report?.SetCurrent(code, done, batch.Total);

				if (!batch.HasMore || batch.NextAfterId <= afterId)
				{
					break;
				}

				afterId = batch.NextAfterId;
			}

			await _applyRepository.TombstoneMissingAsync(entityType, server.Id, keepUids,
				entityType == FederationEntityType.Customer ? customerId : null, cancellationToken).ConfigureAwait(false);
		}

		return journalPosition ?? 0;
	}

	/// <summary>
	/// Применяет снимки одного вида: удалённые — tombstone, живые — пакетом; для пользователей затем запрашивает
	/// перенос аватаров, ключ которых изменился.
	/// </summary>
	private async Task ApplySnapshotsAsync(FederationServerEntity server, int customerId, FederationEntityType entityType,
		IReadOnlyCollection<FederationEntitySnapshotDto> snapshots, bool ignoreVersion, CancellationToken cancellationToken)
	{
		foreach (var snapshot in snapshots.Where(IsTombstone))
		{
			await _applyRepository.TombstoneAsync(entityType, snapshot.Uid, snapshot.Version, cancellationToken).ConfigureAwait(false);
		}

		var live = snapshots.Where(x => !IsTombstone(x)).ToList();
		switch (entityType)
		{
			case FederationEntityType.Customer:
				var customers = live.Select(x => x.Customer).Where(x => x is not null).ToList();
				if (customers.Count > 0)
				{
					await _applyRepository.ApplyCustomersAsync(customers, server.Id, ignoreVersion, cancellationToken, customerId)
						.ConfigureAwait(false);
				}

				break;
			case FederationEntityType.Role:
				var roles = live.Select(x => x.Role).Where(x => x is not null).ToList();
				if (roles.Count > 0)
				{
					await _applyRepository.ApplyRolesAsync(roles, server.Id, customerId, ignoreVersion, cancellationToken)
						.ConfigureAwait(false);
				}

				break;
			case FederationEntityType.Contact:
				var contacts = live.Select(x => x.Contact).Where(x => x is not null).ToList();
				if (contacts.Count > 0)
				{
					await _applyRepository.ApplyContactsAsync(contacts, server.Id, ignoreVersion, cancellationToken).ConfigureAwait(false);
				}

				break;
			case FederationEntityType.User:
				var users = live.Select(x => x.User).Where(x => x is not null).ToList();
				if (users.Count > 0)
				{
					await _applyRepository.ApplyUsersAsync(users, server.Id, customerId, ignoreVersion, cancellationToken)
						.ConfigureAwait(false);
					await RequestAvatarsAsync(server, users, cancellationToken).ConfigureAwait(false);
				}

				break;
		}
	}

	/// <summary>
	/// Для реплик, у которых ключ аватара источника отличается от ожидаемого, фиксирует новый ключ и отправляет
	/// событие <see cref="FederationAvatarSyncMessage"/> (перенос выполняет FederationAvatarService).
	/// </summary>
	private async Task RequestAvatarsAsync(FederationServerEntity server, IReadOnlyCollection<FederatedUserSnapshot> users,
		CancellationToken cancellationToken)
	{
		var states = await _applyRepository.GetReplicaAvatarStatesAsync(server.Id, users.Select(x => x.Uid).ToList(), cancellationToken)
			.ConfigureAwait(false);
		var byUid = states.GroupBy(x => x.Uid).ToDictionary(g => g.Key, g => g.First());
		foreach (var user in users)
		{
			if (!byUid.TryGetValue(user.Uid, out var state) || string.Equals(state.FedAvatarKey, user.AvatarKey, StringComparison.Ordinal))
			{
				continue;
			}

			if (await _applyRepository.RequestReplicaAvatarAsync(state.Id, user.AvatarKey, cancellationToken).ConfigureAwait(false))
			{
				_bus.Publish(new FederationAvatarSyncMessage
				{
					ServerId = server.Id,
					UserUid = user.Uid,
					AvatarKey = user.AvatarKey
				});
			}
		}
	}

	/// <summary>
	/// Сервис-ключ для исходящих запросов, как у FederationAvatarService: ключ собственного сервера заказчика,
	/// затем общего собственного сервера, затем из настроек.
	/// </summary>
	private async Task<string> ResolveServiceKeyAsync(FederationServerEntity server, CancellationToken cancellationToken)
	{
		if (server.LinkedCustomerId.HasValue)
		{
			var parent = await _serverRepository.GetSelfByCustomerAsync(server.LinkedCustomerId.Value, cancellationToken)
				.ConfigureAwait(false);
			if (!string.IsNullOrEmpty(parent?.OwnServiceKey))
			{
				return parent.OwnServiceKey;
			}
		}

		var self = await _serverRepository.GetSelfAsync(cancellationToken).ConfigureAwait(false);
		return !string.IsNullOrEmpty(self?.OwnServiceKey) ? self.OwnServiceKey : _configuration["Federation:ServiceKey"];
	}

	private static bool IsTombstone(FederationEntitySnapshotDto snapshot)
	{
		return snapshot.IsTombstone
		       || snapshot.User?.IsTombstone == true
		       || snapshot.Role?.IsTombstone == true
		       || snapshot.Customer?.IsTombstone == true
		       || snapshot.Contact?.IsTombstone == true;
	}

	private static string EntityCode(FederationEntityType entityType)
	{
		return entityType switch
		{
			FederationEntityType.Customer => FederationSyncCodes.Entity.Customer,
			FederationEntityType.Role => FederationSyncCodes.Entity.Role,
			FederationEntityType.Contact => FederationSyncCodes.Entity.Contact,
			FederationEntityType.User => FederationSyncCodes.Entity.User,
			FederationEntityType.Membership => FederationSyncCodes.Entity.Membership,
			FederationEntityType.Acl => FederationSyncCodes.Entity.Acl,
			_ => FederationSyncCodes.Entity.Unknown
		};
	}

	/// <summary>
	/// Имя держателя блокировки: вид запуска, задание и время захвата (UTC), например "full:42:20260101120000".
	/// </summary>
	private static string BuildHolder(string kind, long? taskId)
	{
		return string.Join(":", kind, taskId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
			DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
	}

	private static (string Kind, long? TaskId, int? Minutes) ParseHolder(string holder)
	{
		var parts = (holder ?? string.Empty).Split(':');
		var kind = parts[0] is FederationSyncCodes.Holder.Background or FederationSyncCodes.Holder.Full
			or FederationSyncCodes.Holder.Incremental
			? parts[0]
			: FederationSyncCodes.Holder.Unknown;
		long? taskId = parts.Length > 1 && long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
		int? minutes = parts.Length > 2 && DateTime.TryParseExact(parts[2], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var since)
			? (int)Math.Max(0, (DateTime.UtcNow - since).TotalMinutes)
			: null;
		return (kind, taskId, minutes);
	}

	/// <summary>
	/// Ведёт структурированный прогресс ручного запуска и передаёт его вызывающему после каждого изменения.
	/// </summary>
	private sealed class ProgressReporter(FederationSyncProgress progress, Action<FederationSyncProgress> onProgress)
	{
		private int _serverIndex;
		private int _serverCount = 1;

		public void BeginServer(string name, int index, int count)
		{
			progress.ClearCurrent();
			progress.ServerName = name;
			progress.Stage = FederationSyncCodes.Stage.Syncing;
			_serverIndex = index;
			_serverCount = Math.Max(1, count);
			progress.Percent = index * 100 / _serverCount;
			Report();
		}

		public void EndServer(int finished, int count)
		{
			progress.Stage = FederationSyncCodes.Stage.ServerDone;
			progress.Percent = finished * 100 / Math.Max(1, count);
			Report();
		}

		public void SetStage(string stage)
		{
			progress.Stage = stage;
			Report();
		}

		public void SetAttempt(int attempt, int maxAttempts)
		{
			progress.Attempt = attempt;
			progress.MaxAttempts = maxAttempts;
		}

		public void SetWaiting((string Kind, long? TaskId, int? Minutes) holder)
		{
			progress.Stage = FederationSyncCodes.Stage.WaitingLock;
			progress.HolderKind = holder.Kind;
			progress.HolderTaskId = holder.TaskId;
			progress.HolderMinutes = holder.Minutes;
			Report();
		}

		/// <summary>Текущий вид сущности и доля пройденного; процент растёт в пределах доли текущего сервера.</summary>
		public void SetCurrent(string entityType, long done, long total)
		{
			if (entityType is not null)
			{
				progress.EntityType = entityType;
			}

			progress.Done = done;
			progress.Total = total;
			var share = total > 0 ? Math.Min(1d, (double)done / total) : 0d;
			progress.Percent = (int)((_serverIndex + share) * 100 / _serverCount);
			Report();
		}

		public void Count(string entityType, long total, long applied)
		{
			if (!progress.Entities.TryGetValue(entityType, out var counter))
			{
				counter = new FederationSyncEntityCounter();
				progress.Entities[entityType] = counter;
			}

			counter.Total += total;
			counter.Applied += applied;
		}

		private void Report()
		{
			onProgress?.Invoke(progress);
		}
	}
}
