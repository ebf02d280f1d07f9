/*
 * Keeps one JSON payload per unique key in the ProductNotification table. Get returns the row only
 * while it is enabled and returns null when the key is missing or disabled. Save inserts a new key
 * or overwrites Json and IsEnabled on an existing one. Saving with IsEnabled false therefore hides
 * a key from Get without deleting its row.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;

namespace Storage.Dal.Postgre.Impl.Notifications;

public sealed class ProductNotificationRepository(IConnectionProvider connectionProvider) : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IProductNotificationRepository
{
	public ProductNotificationContainer? Get(string key)
	{
		using var con = GetConnection();
		const string sql = @"SELECT ""Id"", ""Key"", ""Json"" FROM public.""ProductNotification"" WHERE ""Key"" = :key AND ""IsEnabled"" = true";
		return con.Query<ProductNotificationContainer>(sql, new { key }, commandType: System.Data.CommandType.Text).FirstOrDefault();
	}

	public void Save(ProductNotificationContainer info)
	{
		ArgumentNullException.ThrowIfNull(info);

		using var con = GetConnection();
		// On a key conflict, ChangeAt is also stamped with the current UTC time, so it records
		// when the row was last overwritten.
		const string sql = @"INSERT INTO public.""ProductNotification""(""Key"", ""Json"", ""IsEnabled"")  VALUES(:Key, :Json, :IsEnabled ) 
  ON CONFLICT(""Key"")  DO UPDATE SET ""Key"" = :Key, ""Json"" = :Json, ""IsEnabled"" = :IsEnabled, ""ChangeAt"" = timezone('utc', now())";
		const System.Data.CommandType cmdType = System.Data.CommandType.Text;

		var param = new
		{
			info.Key,
			info.Json,
			info.IsEnabled
		};

		con.Query(sql, param: param, commandType: cmdType);
	}
}
