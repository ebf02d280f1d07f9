/*
 * Serves the sending side of federation to partner servers. AuthenticateServerAsync maps a
 * presented service key to a partner record, and every other call first resolves that partner's
 * scope through ResolveScopeAsync. The scope is the linked customer's tree, narrowed by the
 * partner's export scope into a set of customer ids. A null scope makes a call return null, and an
 * empty id list gives responses without items. The change feed, paged snapshots, full snapshot
 * batches, single entities and avatar lookups all read only rows inside those customer ids, with
 * page sizes clamped by NormalizeLimit.
 */
using System.Security.Cryptography;
using System.Text;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;
using Storage.Server.Services.Federation;

namespace Storage.Server.Services.Impl.Federation;

/// <summary>
/// Передающая сторона федерации. Партнёр предъявляет свой сервис-ключ; по его отпечатку находится запись
/// партнёра у нас, а по ней — экспортируемый срез: поддерево заказчика, подключившего партнёра, суженное
/// условием среза. Лента, снимки, отдельные записи и аватары отдаются только из этого среза.
/// </summary>
public sealed class FederationFeedService : IFederationFeedService
{
	/// <summary>
	/// A requested limit of zero or below becomes 500, and anything above 1000 is cut to 1000.
	/// </summary>
	private const int DefaultLimit = 500;
	private const int MaxLimit = 1000;

	private readonly IFederationServerRepository _serverRepository;
	private readonly IFederationChangeLogRepository _changeLogRepository;
	private readonly IFederationSnapshotRepository _snapshotRepository;

	public FederationFeedService(
		IFederationServerRepository serverRepository, IFederationChangeLogRepository changeLogRepository,
		IFederationSnapshotRepository snapshotRepository)
	{
		_serverRepository = serverRepository;
		_changeLogRepository = changeLogRepository;
		_snapshotRepository = snapshotRepository;
	}

	public async Task<FederationCallerDto> AuthenticateServerAsync(string serviceKey, CancellationToken cancellationToken = default)
	{
		// An empty key never authenticates, even though servers without a thumbprint exist.
		if (string.IsNullOrEmpty(serviceKey))
		{
			return null;
		}

		// The presented key is hashed by the same function that stored the thumbprints, and the
		// ASCII bytes of the two hex strings are compared.
		var thumbprint = Encoding.ASCII.GetBytes(FederationAdminService.ComputeThumbprint(serviceKey));
		// Scans every server row; the first matching partner that is not the own card and not
		// disabled is returned.
		var servers = await _serverRepository.GetAllAsync(cancellationToken).ConfigureAwait(false);
		foreach (var server in servers)
		{
			// Своя карточка, отключённые серверы и серверы без ключа не входят.
			if (server.IsSelf || server.State == FederationServerState.Disabled || string.IsNullOrEmpty(server.ServiceKeyThumbprint))
			{
				continue;
			}

			// FixedTimeEquals does not stop at the first differing byte, and it returns false for
			// arrays of different length.
			if (CryptographicOperations.FixedTimeEquals(thumbprint, Encoding.ASCII.GetBytes(server.ServiceKeyThumbprint)))
			{
				return new FederationCallerDto { ServerId = server.Id, Name = server.Name };
			}
		}

		return null;
	}

	public async Task<FederationChangesResponseDto> GetChangesAsync(FederationCallerDto caller, long sinceId, int limit, bool securityOnly,
		Guid? homeUid, CancellationToken cancellationToken = default)
	{
		// The scope is resolved again on every call, so a partner that was disabled or unlinked
		// after authentication gets null.
		var scope = await ResolveScopeAsync(caller, homeUid, cancellationToken).ConfigureAwait(false);
		if (scope == null)
		{
			return null;
		}

		limit = NormalizeLimit(limit);
		// Journal bounds are read before the scope check and are always part of the response, even
		// when nothing is in scope.
		var maxId = await _changeLogRepository.GetMaxIdAsync(cancellationToken).ConfigureAwait(false);
		var minRetainedId = await _changeLogRepository.GetMinRetainedIdAsync(cancellationToken).ConfigureAwait(false);
		var response = new FederationChangesResponseDto
		{
			MaxId = maxId,
			MinRetainedId = minRetainedId,
			ScopeVersion = scope.Server.ExportScopeVersion
		};

		if (scope.CustomerIds.Count == 0)
		{
			return response;
		}

		// На одну строку больше — чтобы узнать, есть ли продолжение.
		var rows = securityOnly
			? await _changeLogRepository.GetSecuritySinceAsync(Math.Max(0, sinceId), limit + 1, scope.CustomerIds, cancellationToken)
				.ConfigureAwait(false)
			: await _changeLogRepository.GetSinceAsync(Math.Max(0, sinceId), limit + 1, scope.CustomerIds, cancellationToken)
				.ConfigureAwait(false);

		// Sorting by Id makes the cut at limit keep the lowest ids. For example, limit 500 reads
		// up to 501 rows, and 501 rows sets HasMore and returns the first 500. A negative sinceId
		// was read as 0.
		var items = rows.OrderBy(x => x.Id).ToList();
		response.HasMore = items.Count > limit;
		// Journal rows are mapped one to one, keeping their action, version and security flag.
		response.Items = items.Take(limit).Select(x => new FederationChangeItemDto
		{
			Id = x.Id,
			Uid = x.Uid,
			EntityType = (short)x.EntityType,
			EntityId = x.EntityId,
			Action = (short)x.Action,
			Version = x.Version,
			IsSecurity = x.IsSecurity,
			OccurredAt = x.OccurredAt
		}).ToList();
		return response;
	}

	public async Task<FederationSnapshotResponseDto> GetSnapshotAsync(FederationCallerDto caller, short entityType, long afterId, int limit,
		Guid? homeUid, CancellationToken cancellationToken = default)
	{
		var scope = await ResolveScopeAsync(caller, homeUid, cancellationToken).ConfigureAwait(false);
		if (scope == null)
		{
			return null;
		}

		limit = NormalizeLimit(limit);
		// Позиция журнала берётся до чтения снимка: изменения во время чтения придут лентой.
		var response = new FederationSnapshotResponseDto
		{
			JournalMaxId = await _changeLogRepository.GetMaxIdAsync(cancellationToken).ConfigureAwait(false)
		};
		// An empty scope or a non-snapshot entity type returns only JournalMaxId.
		if (scope.CustomerIds.Count == 0 || !IsSnapshotType(entityType))
		{
			return response;
		}

		// Uids are materialized only on the first page, when afterId is zero or below, so later
		// pages read rows that already have Uids.
		if (afterId <= 0)
		{
			await _snapshotRepository.MaterializeUidsAsync(entityType, scope.CustomerIds, cancellationToken).ConfigureAwait(false);
		}

		// Total counts the whole scope regardless of paging.
		response.Total = await _snapshotRepository.CountSubtreeAsync(entityType, scope.CustomerIds, cancellationToken).ConfigureAwait(false);
		var rows = await _snapshotRepository.ListSubtreeAsync(entityType, scope.CustomerIds, Math.Max(0, afterId), limit, cancellationToken)
			.ConfigureAwait(false);
		// No extra row is read, so a full page counts as more. For example, 500 rows with limit
		// 500 sets HasMore, and the next page may be empty.
		response.HasMore = rows.Count >= limit;
		// One timestamp covers the whole page. Every row is sent as a Create whose EntityId equals
		// its row Id.
		var takenAt = DateTime.UtcNow;
		response.Items = rows.Select(x => new FederationChangeItemDto
		{
			Id = x.Id,
			Uid = x.Uid,
			EntityType = entityType,
			EntityId = x.Id,
			Action = (short)FederationChangeAction.Create,
			Version = x.FedVersion,
			OccurredAt = takenAt
		}).ToList();
		return response;
	}

	public async Task<FederationSnapshotBatchDto> GetSnapshotBatchAsync(FederationCallerDto caller, short entityType, long afterId, int limit,
		Guid? homeUid, CancellationToken cancellationToken = default)
	{
		var scope = await ResolveScopeAsync(caller, homeUid, cancellationToken).ConfigureAwait(false);
		if (scope == null)
		{
			return null;
		}

		limit = NormalizeLimit(limit);
		// A negative afterId is raised to 0, so NextAfterId in the early returns is never
		// negative.
		afterId = Math.Max(0, afterId);
		var batch = new FederationSnapshotBatchDto
		{
			Entities = new List<FederationEntitySnapshotDto>(),
			NextAfterId = afterId,
			JournalMaxId = await _changeLogRepository.GetMaxIdAsync(cancellationToken).ConfigureAwait(false)
		};
		if (scope.CustomerIds.Count == 0 || !IsSnapshotType(entityType))
		{
			return batch;
		}

		// As in GetSnapshotAsync, Uids are materialized only for the first batch.
		if (afterId == 0)
		{
			await _snapshotRepository.MaterializeUidsAsync(entityType, scope.CustomerIds, cancellationToken).ConfigureAwait(false);
		}

		batch.Total = await _snapshotRepository.CountSubtreeAsync(entityType, scope.CustomerIds, cancellationToken).ConfigureAwait(false);

		var ids = scope.CustomerIds;
		var rowIds = new List<long>();
		// Each type has its own full-row query. Every branch records the row Ids so that HasMore
		// and NextAfterId work the same way for all four types.
		switch ((FederationEntityType)entityType)
		{
			case FederationEntityType.User:
				var users = await _snapshotRepository.ListUsersFullAsync(ids, afterId, limit, cancellationToken).ConfigureAwait(false);
				batch.Entities.AddRange(users.Select(x => new FederationEntitySnapshotDto
				{
					EntityType = entityType, Uid = x.Uid, Version = x.FedVersion, IsTombstone = x.IsTombstone, User = x
				}));
				rowIds.AddRange(users.Select(x => x.Id));
				break;
			case FederationEntityType.Role:
				var roles = await _snapshotRepository.ListRolesFullAsync(ids, afterId, limit, cancellationToken).ConfigureAwait(false);
				batch.Entities.AddRange(roles.Select(x => new FederationEntitySnapshotDto
				{
					EntityType = entityType, Uid = x.Uid, Version = x.FedVersion, IsTombstone = x.IsTombstone, Role = x
				}));
				rowIds.AddRange(roles.Select(x => x.Id));
				break;
			case FederationEntityType.Customer:
				var customers = await _snapshotRepository.ListCustomersFullAsync(ids, afterId, limit, cancellationToken).ConfigureAwait(false);
				batch.Entities.AddRange(customers.Select(x => new FederationEntitySnapshotDto
				{
					EntityType = entityType, Uid = x.Uid, Version = x.FedVersion, IsTombstone = x.IsTombstone, Customer = x
				}));
				rowIds.AddRange(customers.Select(x => x.Id));
				break;
			case FederationEntityType.Contact:
				var contacts = await _snapshotRepository.ListContactsFullAsync(ids, afterId, limit, cancellationToken).ConfigureAwait(false);
				batch.Entities.AddRange(contacts.Select(x => new FederationEntitySnapshotDto
				{
					EntityType = entityType, Uid = x.Uid, Version = x.FedVersion, IsTombstone = x.IsTombstone, Contact = x
				}));
				rowIds.AddRange(contacts.Select(x => x.Id));
				break;
		}

		// Same full-page rule as GetSnapshotAsync: a batch of exactly limit rows reports HasMore.
		batch.HasMore = rowIds.Count >= limit;
		if (rowIds.Count > 0)
		{
			// NextAfterId is the largest row id in the batch. After an empty batch it stays at the
			// requested afterId.
			batch.NextAfterId = rowIds.Max();
		}

		return batch;
	}

	public async Task<long?> GetAvatarUserIdAsync(FederationCallerDto caller, Guid uid, Guid? homeUid,
		CancellationToken cancellationToken = default)
	{
		var scope = await ResolveScopeAsync(caller, homeUid, cancellationToken).ConfigureAwait(false);
		// Null is returned for no scope, an empty scope or an empty Uid, the same as for an
		// unknown user.
		if (scope == null || scope.CustomerIds.Count == 0 || uid == Guid.Empty)
		{
			return null;
		}

		// The user Uid must lie inside the scope before it is mapped to a local user id.
		if (!await _snapshotRepository.IsInScopeAsync((short)FederationEntityType.User, uid, scope.CustomerIds, cancellationToken)
			    .ConfigureAwait(false))
		{
			return null;
		}

		return await _snapshotRepository.GetLocalUserIdByUidAsync(uid, cancellationToken).ConfigureAwait(false);
	}

	public async Task<FederationEntitySnapshotDto> GetEntityAsync(FederationCallerDto caller, short entityType, Guid uid, Guid? homeUid,
		CancellationToken cancellationToken = default)
	{
		var scope = await ResolveScopeAsync(caller, homeUid, cancellationToken).ConfigureAwait(false);
		if (scope == null || scope.CustomerIds.Count == 0 || uid == Guid.Empty || !IsSnapshotType(entityType))
		{
			return null;
		}

		// Запись вне среза отвечается так же, как отсутствующая.
		if (!await _snapshotRepository.IsInScopeAsync(entityType, uid, scope.CustomerIds, cancellationToken).ConfigureAwait(false))
		{
			return null;
		}

		// Version and IsTombstone are copied from whichever snapshot the switch loads.
		var result = new FederationEntitySnapshotDto { EntityType = entityType, Uid = uid };
		switch ((FederationEntityType)entityType)
		{
			case FederationEntityType.User:
				result.User = await _snapshotRepository.GetUserSnapshotByUidAsync(uid, cancellationToken).ConfigureAwait(false);
				// A Uid that passed the scope check but has no snapshot row still yields null.
				if (result.User == null) return null;
				result.Version = result.User.FedVersion;
				result.IsTombstone = result.User.IsTombstone;
				break;
			case FederationEntityType.Role:
				result.Role = await _snapshotRepository.GetRoleSnapshotByUidAsync(uid, cancellationToken).ConfigureAwait(false);
				if (result.Role == null) return null;
				result.Version = result.Role.FedVersion;
				result.IsTombstone = result.Role.IsTombstone;
				break;
			case FederationEntityType.Customer:
				result.Customer = await _snapshotRepository.GetCustomerSnapshotByUidAsync(uid, cancellationToken).ConfigureAwait(false);
				if (result.Customer == null) return null;
				result.Version = result.Customer.FedVersion;
				result.IsTombstone = result.Customer.IsTombstone;
				break;
			case FederationEntityType.Contact:
				result.Contact = await _snapshotRepository.GetContactSnapshotByUidAsync(uid, cancellationToken).ConfigureAwait(false);
				if (result.Contact == null) return null;
				result.Version = result.Contact.FedVersion;
				result.IsTombstone = result.Contact.IsTombstone;
				break;
		}

		return result;
	}

	/// <summary>
	/// Срез вызывающего: его запись и клиенты, чьи данные ему отдаются. Null — отдавать нельзя: записи нет,
	/// она отключена или не привязана к заказчику, либо homeUid называет нашу карточку другого заказчика.
	/// </summary>
	private async Task<CallerScope> ResolveScopeAsync(FederationCallerDto caller, Guid? homeUid, CancellationToken cancellationToken)
	{
		if (caller == null)
		{
			return null;
		}

		// The record is reloaded by ServerId so that its current state, link and scope are the
		// ones applied.
		var server = await _serverRepository.GetByIdAsync(caller.ServerId, cancellationToken).ConfigureAwait(false);
		if (server == null || server.IsSelf || server.State == FederationServerState.Disabled || !server.LinkedCustomerId.HasValue)
		{
			return null;
		}

		// homeUid may name one of our own cards. If that card belongs to a different customer than
		// the partner's link, access is refused; an unknown Uid or a non-own server is ignored.
		if (homeUid.HasValue && homeUid.Value != Guid.Empty)
		{
			var home = await _serverRepository.GetByUidAsync(homeUid.Value, cancellationToken).ConfigureAwait(false);
			if (home is { IsSelf: true, LinkedCustomerId: not null } && home.LinkedCustomerId != server.LinkedCustomerId)
			{
				return null;
			}
		}

		// The tree always comes from the partner's linked customer, never from homeUid.
		var tree = await _serverRepository.GetOwnCustomerTreeAsync(server.LinkedCustomerId.Value, cancellationToken).ConfigureAwait(false);
		// The stored scope JSON narrows the tree to customer ids. A null result becomes an empty
		// list, which the callers treat as nothing to send.
		var customerIds = await FederationExportScope.ExpandAsync(server.ExportScopeJson, tree.Select(x => x.Id).ToList(),
			_changeLogRepository, cancellationToken).ConfigureAwait(false);
		return new CallerScope(server, customerIds ?? new List<long>(0));
	}

	private static bool IsSnapshotType(short entityType)
	{
		// Only these four types can be sent as snapshots or single entities.
		return (FederationEntityType)entityType is FederationEntityType.User or FederationEntityType.Role
			or FederationEntityType.Customer or FederationEntityType.Contact;
	}

	private static int NormalizeLimit(int limit)
	{
		// For example, 0 gives 500, 2000 gives 1000, and 300 stays 300.
		return limit <= 0 ? DefaultLimit : Math.Min(limit, MaxLimit);
	}

	/// <summary>
	/// Carries the reloaded server row, whose ExportScopeVersion the feed reports, together with
	/// the customer ids that may be sent.
	/// </summary>
	private sealed record CallerScope(FederationServerEntity Server, IReadOnlyCollection<long> CustomerIds);
}
