using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Dal.Postgre.Impl.Federation;

/// <summary>
/// PostgreSQL-реализация append-only журнала изменений. Репозиторий только
/// пишет и читает (никакого DDL).
///
/// <para>Миграция из Oracle LogChanges: <c>IsSapNew</c> → <c>IsSecurity</c>
/// (bool), <c>SapUserId</c> → <c>CustomerId</c>.</para>
/// </summary>
public sealed class FederationChangeLogRepository:RepositoryBase, IFederationChangeLogRepository
{
	/// <summary>
	/// Shared select list so both readers map the same columns onto FederationChangeLogEntity;
	/// OccurredAt is read back but never written by AppendAsync, so its value comes from the table
	/// side.
	/// </summary>
	private const string ColumnList = """
	                                   "Id", "Uid", "EntityType", "EntityId", "Action", "Version",
	                                   "IsSecurity", "CustomerId", "OccurredAt"
	                                   """;

	public FederationChangeLogRepository(IConnectionProvider connectionProvider)
		:base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>Добавляет запись; возвращает назначенный Id.</summary>
	public async Task<long> AppendAsync(FederationChangeLogEntity change, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(change);
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		// Id and OccurredAt are omitted from the insert, so the assigned Id is whatever the table
		// produces and is returned via RETURNING.
		var sql = """
		          INSERT INTO public."FederationChangeLog" ("Uid", "EntityType", "EntityId", "Action", "Version", "IsSecurity", "CustomerId")
		          VALUES (:Uid, :EntityType, :EntityId, :Action, :Version, :IsSecurity, :CustomerId)
		          RETURNING "Id";
		          """;
		// Enum values are cast to short before binding, so the stored codes are the enum's numeric
		// values; renumbering the enum changes the meaning of existing rows.
		return await connection.ExecuteScalarAsync<long>(
			new CommandDefinition(sql, new
			{
				change.Uid,
				EntityType = (short)change.EntityType,
				change.EntityId,
				Action = (short)change.Action,
				change.Version,
				change.IsSecurity,
				change.CustomerId
			}, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>
	/// Выборка записей батчами по Id. При непустом <paramref name="customerIds"/>
	/// фильтрует по скоупу клиент-фильтра (агент A); пустой скоуп — "нет ограничения".
	/// </summary>
	public async Task<IReadOnlyList<FederationChangeLogEntity>> GetSinceAsync(long sinceId, int limit, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default)
	{
		// A null or empty collection both mean no customer restriction; the flag is passed to SQL
		// so one statement serves both cases.
		var hasScope = customerIds != null && customerIds.Count > 0;
		// Ordering by Id with a strict "Id > SinceId" makes paging a cursor: pass the last
		// returned Id as the next SinceId. Example: sinceId 100, limit 50 returns at most Ids 101
		// onward, and the next call starts after the 50th row.
		var sql = $"""
		           SELECT {ColumnList}
		           FROM public."FederationChangeLog"
		           WHERE "Id" > :SinceId
		             AND (:HasScope = false OR "CustomerId" = ANY(:CustomerIds))
		           ORDER BY "Id"
		           LIMIT :Limit;
		           """;
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync<FederationChangeLogEntity>(
			new CommandDefinition(sql, new
			{
				SinceId = sinceId,
				Limit = limit,
				HasScope = hasScope,
				CustomerIds = hasScope ? customerIds.ToArray() : System.Array.Empty<long>()
			}, cancellationToken: cancellationToken)).ConfigureAwait(false);
		return rows.ToList();
	}

	/// <summary>
	/// Агент B: security-записи (<c>IsSecurity</c>) в скоупе root-customer'а.
	/// Скоуп — транзитивный спуск по дереву от <paramref name="customerIds"/>:
	/// root + все дочерние (Customers.ParentId). Более грубый фильтр (по дереву,
	/// без распознавания SAP), но не теряет ни одного security-изменения —
	/// IsSecurity сам по себе маркирует security-действия (User/RoleAssign/
	/// Contact/FieldPermission update/delete); replay — идемпотентный upsert,
	/// не вреден.
	/// </summary>
	public async Task<IReadOnlyList<FederationChangeLogEntity>> GetSecuritySinceAsync(long sinceId, int limit, IReadOnlyCollection<long> customerIds, CancellationToken cancellationToken = default)
	{
		// Same cursor and scope rules as GetSinceAsync, restricted to rows flagged IsSecurity; the
		// caller supplies the subtree Ids, this query does not walk the tree.
		var hasScope = customerIds != null && customerIds.Count > 0;
		var sql = $"""
		           SELECT {ColumnList}
		           FROM public."FederationChangeLog"
		           WHERE "IsSecurity" = true
		             AND "Id" > :SinceId
		             AND (:HasScope = false OR "CustomerId" = ANY(:CustomerIds))
		           ORDER BY "Id"
		           LIMIT :Limit;
		           """;
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync<FederationChangeLogEntity>(
			new CommandDefinition(sql, new
			{
				SinceId = sinceId,
				Limit = limit,
				HasScope = hasScope,
				CustomerIds = hasScope ? customerIds.ToArray() : System.Array.Empty<long>()
			}, cancellationToken: cancellationToken)).ConfigureAwait(false);
		return rows.ToList();
	}

	/// <summary>
	/// Агент B: транзитивное множество Id customer'а и всех активных
	/// (<c>Status = 1</c>) дочерних через рекурсивный CTE по
	/// <c>Customers.ParentId</c> (архивные исключаются).
	/// </summary>
	public async Task<IReadOnlyList<long>> GetCustomerSubtreeIdsAsync(int rootCustomerId, CancellationToken cancellationToken = default)
	{
		// The anchor row is selected without a Status check, so the root appears even if archived,
		// while children must have Status 1; an inactive child also cuts off its own descendants.
		// A missing root yields an empty list. UNION ALL does no deduplication, so a cycle in
		// ParentId would not terminate.
		var sql = """
		          WITH RECURSIVE ret AS (
		              SELECT "Id" FROM public."Customers" WHERE "Id" = :RootId
		              UNION ALL
		              SELECT c."Id" FROM public."Customers" c
		              INNER JOIN ret r ON c."ParentId" = r."Id" AND c."Status" = 1
		          )
		          SELECT "Id" FROM ret;
		          """;
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		var rows = await connection.QueryAsync<long>(new CommandDefinition(sql, new { RootId = rootCustomerId }, cancellationToken: cancellationToken)).ConfigureAwait(false);
		return rows.ToList();
	}

	/// <summary>Максимальный Id журнала (0 если пуст).</summary>
	public async Task<long> GetMaxIdAsync(CancellationToken cancellationToken = default)
	{
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		// COALESCE turns the NULL of an empty table into 0, so a cursor starting at 0 reads
		// everything.
		return await connection.ExecuteScalarAsync<long>(
			new CommandDefinition("""SELECT COALESCE(MAX("Id"), 0) FROM public."FederationChangeLog";""", cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>
	/// Минимальный Id, сохранившийся после ретенции
	/// (<see cref="DeleteOlderThanAsync"/>) — граница полноты журнала.
	/// 0 если журнал пуст. Записи с Id меньше этой границы удалены
	/// безвозвратно; клиент, чей курсор отстаёт от границы, обязан
	/// выполнить полный re-pull, иначе он потеряет изменения,
	/// попавшие в удалённый хвост.
	/// </summary>
	public async Task<long> GetMinRetainedIdAsync(CancellationToken cancellationToken = default)
	{
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		// An empty table gives 0 here too, so 0 cannot distinguish "empty" from a real boundary;
		// callers compare their cursor against this value.
		return await connection.ExecuteScalarAsync<long>(
			new CommandDefinition("""SELECT COALESCE(MIN("Id"), 0) FROM public."FederationChangeLog";""", cancellationToken: cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>Чистка журнала</summary>
	public async Task<int> DeleteOlderThanAsync(DateTime threshold, int batchSize, CancellationToken cancellationToken = default)
	{
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		// Deletion goes in batches of the oldest Ids by age; the returned count lets the caller
		// repeat until it is below batchSize. Example: batchSize 1000 and 2500 old rows take three
		// calls returning 1000, 1000, 500.
		var sql = """
		          DELETE FROM public."FederationChangeLog" WHERE "Id" IN (
		            SELECT "Id" FROM public."FederationChangeLog"
		            WHERE "OccurredAt" < :Threshold
		            ORDER BY "Id"
		            LIMIT :BatchSize);
		          """;
		return await connection.ExecuteAsync(
			new CommandDefinition(sql, new { Threshold = threshold, BatchSize = batchSize }, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}
}
