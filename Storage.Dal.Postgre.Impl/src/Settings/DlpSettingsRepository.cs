/*
 * Keeps Dlp settings rows in PostgreSQL, each with a host, port, service names, scan actions and a
 * JSON options column. Reads alias "Options" to "OptionsJson" so that Dapper fills the entity
 * property of that name. Upsert chooses UPDATE or INSERT by whether Id is positive. Every method
 * takes an optional session and passes it on to GetConnection.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Dal.Postgre.Impl.Settings;

public sealed class DlpSettingsRepository : RepositoryBase, IDlpSettingsRepository
{
	private const string select =
		"""

					SELECT
					    "Id",
					    "CustomerId",
					    "IsActive",
					    "Enabled",
					    "Host",
					    "Port",
					    "ServiceName",
					    "ReqmodService",
					    "RespmodService",
					    "ScanActions",
					    "Options" AS "OptionsJson",
					    "CreatedAtUtc",
					    "UpdatedAtUtc",
					    "UpdatedBy"
					FROM public."DlpSettings"
		""";

	public DlpSettingsRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// A null customerId leaves the base SELECT unfiltered and returns every customer's rows; a
	/// value appends a WHERE on CustomerId.
	/// </summary>
	public List<DlpSettingsEntity> GetList(long? customerId, ISessionContext session = null)
	{
		var sql = select;
		if (customerId.HasValue)
		{
			sql +=
				"""
				WHERE "CustomerId" = :customerId
				""";
		}

		using (var dapperConnection = GetConnection(session))
		{
			return dapperConnection.Query<DlpSettingsEntity>(sql, new { customerId }).ToList();
		}
	}

	public DlpSettingsEntity GetById(long id, ISessionContext session = null)
	{
		const string sql =
			"""

			SELECT
			    "Id",
			    "CustomerId",
			    "IsActive",
			    "Enabled",
			    "Host",
			    "Port",
			    "ServiceName",
			    "ReqmodService",
			    "RespmodService",
			    "ScanActions",
			    "Options" AS "OptionsJson",
			    "CreatedAtUtc",
			    "UpdatedAtUtc",
			    "UpdatedBy"
			FROM public."DlpSettings"WHERE "Id" = :id LIMIT 1 
			""";

		using (var dapperConnection = GetConnection(session))
		{
			// Returns null when no row has this Id.
			return dapperConnection.QueryFirstOrDefault<DlpSettingsEntity>(sql, new { id });
		}
	}

	public long Upsert(DlpSettingsEntity item, ISessionContext session = null)
	{
		ArgumentNullException.ThrowIfNull(item, nameof(item));

		using (var dapperConnection = GetConnection(session))
		{
			// An Id of 0 or below means a new row, and the INSERT returns the generated Id. A
			// positive Id rewrites every column, CreatedAtUtc included, so the item must carry its
			// original creation time or that time is overwritten.
			var sql = item.Id > 0
				? """
				  UPDATE public."DlpSettings"
				  SET
				      "CustomerId" = :CustomerId,
				      "IsActive" = :IsActive,
				      "Enabled" = :Enabled,
				      "Host" = :Host,
				      "Port" = :Port,
				      "ServiceName" = :ServiceName,
				      "ReqmodService" = :ReqmodService,
				      "RespmodService" = :RespmodService,
				      "ScanActions" = :ScanActions,
				      "Options" = :OptionsJson::jsonb,
				      "CreatedAtUtc" = :CreatedAtUtc,
				      "UpdatedAtUtc" = :UpdatedAtUtc,
				      "UpdatedBy" = :UpdatedBy
				  WHERE "Id" = :Id
				  RETURNING "Id";
				  """
				: """
				  INSERT INTO public."DlpSettings" (
				      "CustomerId",
				      "IsActive",
				      "Enabled",
				      "Host",
				      "Port",
				      "ServiceName",
				      "ReqmodService",
				      "RespmodService",
				      "ScanActions",
				      "Options",
				      "CreatedAtUtc",
				      "UpdatedAtUtc",
				      "UpdatedBy"
				  ) VALUES (
				      :CustomerId,
				      :IsActive,
				      :Enabled,
				      :Host,
				      :Port,
				      :ServiceName,
				      :ReqmodService,
				      :RespmodService,
				      :ScanActions,
				      :OptionsJson::jsonb,
				      :CreatedAtUtc,
				      :UpdatedAtUtc,
				      :UpdatedBy
				  )
				  RETURNING "Id";
				  """;

			// The ::jsonb casts convert the OptionsJson text to JSON for the Options column. If
			// the UPDATE matches no row, nothing is returned and ExecuteScalar gives 0.
			var newId = dapperConnection.ExecuteScalar<long>(sql, new
			{
				item.Id,
				item.CustomerId,
				item.IsActive,
				item.Enabled,
				item.Host,
				item.Port,
				item.ServiceName,
				item.ReqmodService,
				item.RespmodService,
				item.ScanActions,
				item.OptionsJson,
				item.CreatedAtUtc,
				item.UpdatedAtUtc,
				item.UpdatedBy
			});
			return newId;
		}
	}

	public void Delete(long id, ISessionContext session = null)
	{
		const string sql =
			"""
	        DELETE FROM public."DlpSettings"
	        WHERE "Id" = :id;
	        """;

		// Deleting an Id that does not exist affects no rows and raises no error.
		using (var dapperConnection = GetConnection(session))
			dapperConnection.Execute(sql, new { id });
	}
}
