using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Federation;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Dal.Postgre.Impl.Federation;

/// <summary>
/// PostgreSQL-реализация федерационного outbox поверх таблиц-источников.
///
/// <para>Бамп версии — <c>UPDATE ... "FedVersion" = "FedVersion" + 1 ... RETURNING</c>:
/// версия читается в той же БД, что и данные; фильтр <c>"IsReplicated" = false</c>
/// исключает реплицированные строки. Обновление уже-бампнутой строки снова
/// бампает версию — каждое обновление может породить ещё одну федерационную
/// запись, и это корректно.</para>
/// </summary>
public sealed class FederationOutboxRepository:RepositoryBase, IFederationOutboxRepository
{
	/// <summary>
	/// Both repositories use the same storage-server connection, so journal and version data sit in
	/// one database.
	/// </summary>
	public FederationOutboxRepository(IConnectionProvider connectionProvider)
		:base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>Бамп версии <c>"Users"</c>.</summary>
	public Task<FederationVersionResult> BumpUserVersionAsync(long userId, CancellationToken cancellationToken = default)
		=> BumpAsync(table: "Users", customerExpr: "\"CustomerId\"", id: userId, cancellationToken);

	/// <summary>Бамп версии <c>"Roles"</c>.</summary>
	public Task<FederationVersionResult> BumpRoleVersionAsync(long roleId, CancellationToken cancellationToken = default)
		=> BumpAsync(table: "Roles", customerExpr: "\"CustomerId\"", id: roleId, cancellationToken);

	/// <summary>Бамп версии <c>"Customers"</c>.</summary>
	public Task<FederationVersionResult> BumpCustomerVersionAsync(long customerId, CancellationToken cancellationToken = default)
		=> BumpAsync(table: "Customers", customerExpr: "\"Id\"", id: customerId, cancellationToken);

	/// <summary>Бамп версии <c>"Contacts"</c>.</summary>
	public Task<FederationVersionResult> BumpContactVersionAsync(long contactId, CancellationToken cancellationToken = default)
		=> BumpAsync(table: "Contacts", customerExpr: "NULL::bigint", id: contactId, cancellationToken);

	/// <summary>Собственные записи к публикации: <c>"IsReplicated" = false</c> и версия ещё 0.</summary>
	public async Task<IReadOnlyList<long>> GetOwnUnpublishedIdsAsync(FederationEntityType entityType, CancellationToken cancellationToken = default)
	{
		// Unknown entity types yield an empty list rather than an error, and keep arbitrary text
		// out of the interpolated table name.
		var table = entityType switch
		{
			FederationEntityType.User => "Users",
			FederationEntityType.Role => "Roles",
			FederationEntityType.Customer => "Customers",
			FederationEntityType.Contact => "Contacts",
			_ => null
		};
		if (table == null)
		{
			return new List<long>();
		}
		// FedVersion 0 marks rows never bumped; once BumpAsync runs they drop out of this list.
		var sql = $"""SELECT "Id" FROM public."{table}" WHERE "IsReplicated" = false AND "FedVersion" = 0 ORDER BY "Id";""";
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		var ids = await connection.QueryAsync<long>(new CommandDefinition(sql, cancellationToken: cancellationToken)).ConfigureAwait(false);
		return ids.AsList();
	}

	/// <summary>
	/// Бамп версии строки таблицы-источника (только собственной записи при
	/// <c>"IsReplicated" = false</c>), с UUID-бэкфиллом на лету. Пустой
	/// результат — строка не собственная, бамп не выполнен.
	/// </summary>
	private async Task<FederationVersionResult> BumpAsync(string table, string customerExpr, long id, CancellationToken cancellationToken)
	{
		// The table name and customer expression are interpolated, so only the fixed literals from
		// the callers may reach here. Uid is filled on first bump and kept afterwards; each call
		// adds one to FedVersion, e.g. 0 becomes 1, then 2.
		var sql = $"""
		           UPDATE public."{table}" SET "Uid" = COALESCE("Uid", gen_random_uuid()), "FedVersion" = "FedVersion" + 1
		           WHERE "Id" = :Id AND "IsReplicated" = false
		           RETURNING "Uid", "FedVersion" AS "Version", {customerExpr} AS "CustomerId";
		           """;
		using var connection = await GetConnectionAsync(cancellationToken).ConfigureAwait(false);
		// No matching own row gives zero rows and therefore the default result (null for a class
		// type) instead of an exception.
		return await connection.QuerySingleOrDefaultAsync<FederationVersionResult>(
			new CommandDefinition(sql, new { Id = id }, cancellationToken: cancellationToken)).ConfigureAwait(false);
	}
}
