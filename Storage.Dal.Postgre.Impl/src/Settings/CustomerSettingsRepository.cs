/*
 * Reads and saves one settings row per customer in PostgreSQL, with a version number for
 * optimistic concurrency. Get returns the row for a customer or null, and Save uses the Version
 * read from it to choose between a guarded update and a first insert.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Dal.Postgre.Impl.Settings;

/// <summary>
/// Репозиторий для работы с пользовательскими настройками в PostgreSQL
/// </summary>
public sealed class CustomerSettingsRepository : RepositoryBase, ICustomerSettingsRepository
{
	public CustomerSettingsRepository(IConnectionProvider connectionProvider)
	: base(
		connectionProvider,
		ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// Returns the first matching row, or null when the customer has no settings.
	/// </summary>
	public CustomerSetting Get(int customerId)
	{
		const string query =
			"""
			SELECT
				"Id"
				,"CustomerId"
				,"Json"
				,"Timestamp"
				, "Version" 
			FROM public."CustomerSettings" 
			where "CustomerId"=:customerId
			""";

		using var dapperConnection = GetConnection();

		return dapperConnection.Query<CustomerSetting>(query, new { customerId }).FirstOrDefault();
	}

	/// <summary>
	/// Сохраняет или обновляет пользовательские настройки
	/// </summary>
	/// <param name="settings">Настройки для сохранения</param>
	/// <returns>Сохраненные настройки</returns>
	public CustomerSetting Save(CustomerSetting settings)
	{
		ArgumentNullException.ThrowIfNull(settings, nameof(settings));

		const string query =
			"""
			
				WITH updated AS
				(
					UPDATE public."CustomerSettings"
					SET
						"Json" = :Json,
						"Version" = "Version" + 1,
						"Timestamp" = timezone('utc', now())
					WHERE "CustomerId" = :CustomerId
					  AND "Version" = :Version
					  AND :Version > 0
					RETURNING "Version"
				),
				inserted AS
				(
					INSERT INTO public."CustomerSettings"
						("CustomerId", "Json", "Version")
					SELECT :CustomerId, :Json, 1
					WHERE :Version = 0
					  AND NOT EXISTS
					  (
						  SELECT 1
						  FROM public."CustomerSettings"
						  WHERE "CustomerId" = :CustomerId
					  )
					ON CONFLICT ("CustomerId") DO NOTHING
					RETURNING "Version"
				)
				SELECT "Version" FROM updated
				UNION ALL
				SELECT "Version" FROM inserted;
			""";

		using var dapperConnection = GetConnection();

		// The update branch runs only for a Version above zero and the insert only for zero, so at
		// most one row comes back, and ExecuteScalar reads its Version. A stored version of 3 with
		// settings.Version 3 returns 4; a stale 2, or a 0 when a row already exists, returns
		// nothing.
		var rowCount = dapperConnection.ExecuteScalar<long?>(query, new
		{
			settings.CustomerId,
			settings.Json,
			settings.Version
		});

		// No row means the version did not match, the row already existed, or Version was
		// negative; null is returned and settings keeps its old Version.
		if (rowCount == null)
			return null;

		settings.Version = rowCount.Value;

		return settings;
	}
}
