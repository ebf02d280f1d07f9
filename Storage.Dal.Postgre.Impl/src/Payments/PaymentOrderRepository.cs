/*
 * Stores payment orders and per-user payment details in PostgreSQL through Dapper, and each method
 * opens and disposes its own connection from the base class. Saving an order picks INSERT or
 * UPDATE from its Id and writes the resulting Id back onto the item. Saving payment details first
 * calls GetPaymentDetailsId to see whether the user already has a row, then updates that row or
 * inserts a new one, so each user is meant to have one row. The read methods return lists or the
 * first match, and return null when nothing matches.
 */
using Dapper;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Contracts.Payments.Models;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Payments;

public sealed class PaymentOrderRepository : RepositoryBase, IPaymentOrderRepository
{
	/// <summary>
	/// Used only by GetByUserId. It selects all columns, so the columns are mapped to PaymentOrder
	/// by name.
	/// </summary>
	private const string Select = $"SELECT * FROM public.\"Payments\"";

	public PaymentOrderRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}
	public PaymentOrder Save(PaymentOrder item)
	{
		ArgumentNullException.ThrowIfNull(item);
		
		var command = "INSERT INTO public.\"Payments\" (\"Json\",\"Description\",\"Status\",\"Amount\",\"OrderId\",\"ExternalId\",\"Type\",\"Url\",\"UserId\",\"ConfirmationToken\") VALUES(:Json,:Description,:Status,:Amount,:OrderId,:ExternalId,:Type,:Url,:UserId,:ConfirmationToken) RETURNING \"Id\";";
		// A positive Id marks an existing row. The UPDATE does not change Json, OrderId or UserId,
		// and its trailing SELECT returns the same id, so the assignment below leaves Id as it
		// was. With Id 0 the INSERT runs and RETURNING supplies the new key.
		if (item.Id > 0)
			command = "UPDATE public.\"Payments\" SET \"ConfirmationToken\"=:ConfirmationToken,\"Description\"=:Description,\"Status\"=:Status,\"Amount\"=:Amount,\"ExternalId\"=:ExternalId,\"Type\"=:Type,\"Url\"=:Url WHERE \"Id\"=:id; SELECT :id";

		using (var connection = GetConnection())
		{
			// A single anonymous object serves both statements, and each statement binds only the
			// names it uses. Status is sent as its integer value.
			item.Id = Dapper.SqlMapper.ExecuteScalar<int>(connection, command, new { item.UserId, item.Amount, item.Url, item.Description, item.ExternalId, item.Id, item.OrderId, Status = (int)item.Status, item.Type, item.ConfirmationToken, item.Json });
		}

		return item;
	}

	public PaymentDetails Save(PaymentDetails item)
	{
		ArgumentNullException.ThrowIfNull(item);

		// The existence check runs on a separate connection before the write.
		var other = GetPaymentDetailsId(item.UserId);

		var json = item.Json;
		var command = "INSERT INTO public.\"UserPaymentDetails\" (\"UserId\",\"Value\") VALUES(:UserId,:Value)";
		if (other!=null)
			command = "UPDATE public.\"UserPaymentDetails\" SET \"Value\"=:Value where \"UserId\"=:userId";
		using (var connection = GetConnection())
		{
			Dapper.SqlMapper.Execute(connection, command, new { UserId = item.UserId, Value = json });
			return item;
		}
	}

	public PaymentDetails GetPaymentDetailsId(int userId)
	{
		using (var connection = GetConnection())
		{
			// Timestamp is read but not copied into the returned PaymentDetails.
			var result = Dapper.SqlMapper.Query<PaymentDetailsModel>(connection, "SELECT \"UserId\",\"Value\",\"Timestamp\" FROM \"UserPaymentDetails\" WHERE \"UserId\"=:userId LIMIT 1", new { userId = userId }).FirstOrDefault();
			if (result != null) 
				return new PaymentDetails { UserId = result.UserId, Json = result.Value };
		}
		// Null means the user has no payment details row, and Save treats that as the signal to
		// insert.
		return null;
	}


	public List<PaymentOrder> GetByUserId(int userId, PaymentStatus? status = null)
	{
		var where = $" WHERE \"UserId\"=:userId";
		// The status condition is added only when a status is given. Otherwise the null status
		// parameter is still passed but the SQL never refers to it.
		if (status is not null)
			where += $" AND \"Status\" =:status";

		var sql = $"{Select} {where}";
		using (var connection = GetConnection())
		{
			// The enum is cast to int? so a given status is compared as a number.
			return Dapper.SqlMapper.Query<PaymentOrder>(connection, sql, new { userId, status = (int?)status }).ToList();
		}
	}

	public List<PaymentOrder> GetByStatus(PaymentStatus status)
	{
		using (var connection = GetConnection())
		{
			return Dapper.SqlMapper.Query<PaymentOrder>(connection, "SELECT * FROM public.\"Payments\" WHERE \"Status\" =:status", new { status }).ToList();
		}
	}

	public PaymentOrder GetId(long id)
	{
		using (var connection = GetConnection())
		{
			return Dapper.SqlMapper.Query<PaymentOrder>(connection, "SELECT * FROM public.\"Payments\" WHERE \"Id\"=:id", new { id }).FirstOrDefault();
		}
	}

	public PaymentOrder GetByExternalId(string id)
	{
		using (var connection = GetConnection())
		{
			return Dapper.SqlMapper.Query<PaymentOrder>(connection, "SELECT * FROM public.\"Payments\" WHERE \"ExternalId\"=:ExternalId", new { ExternalId = id }).FirstOrDefault();
		}
	}

	public PaymentOrder GetByOrderId(string id)
	{
		using (var connection = GetConnection())
		{
			return Dapper.SqlMapper.Query<PaymentOrder>(connection, "SELECT * FROM public.\"Payments\" WHERE \"OrderId\"=:OrderId", new { OrderId = id }).FirstOrDefault();
		}
	}
}
