/*
 * Stores customers' menu tails in PostgreSQL through Dapper. Each method opens its own connection
 * from the base class under the storage server connection name. Upsert and
 * AddDefaultModuleMenuTail write a tail and set its Id from the inserted row. SetOrder rewrites
 * orders in one transaction, and Delete removes a tail together with the role and user access
 * rights that point at it. Reads return one customer's tails, optionally limited to some modules,
 * sorted by Order.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.MenuTails;
using Storage.Server.Dal.MenuTails.Entities;

namespace Storage.Dal.Postgre.Impl.MenuTails;

public sealed class MenuTailsRepository : RepositoryBase, IMenuTailsRepository
{
	public MenuTailsRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
		ConstsRepositories.StorageServerConnection)
	{
	}

	private const string _Select =
		"SELECT \"Id\", \"Order\", \"TitlesJson\", \"Url\", \"TailType\", \"Module\", \"IconFileId\", \"CustomerId\", \"Order\" FROM public.\"MenuTails\" ";

	public MenuTail Upsert(MenuTail tail)
	{
		if (tail == null)
		{
			return null;
		}

		var insert =
			$"INSERT INTO public.\"MenuTails\" (\"TitlesJson\", \"Url\", \"TailType\", \"Module\", \"Order\", \"IconFileId\", \"CustomerId\") VALUES( :TitlesJson, :Url, :TailType, :Module, :Order, :IconFileId, :CustomerId ) RETURNING \"Id\"; ";
		var update =
			$"UPDATE public.\"MenuTails\" SET \"TitlesJson\" = :TitlesJson, \"Url\" = :Url, \"TailType\" = :TailType, \"Module\" = :Module, \"IconFileId\" = :IconFileId, \"CustomerId\" = :CustomerId  WHERE \"Id\" = :Id ;";

		using var con = GetConnection();
		// An Id above zero updates the stored row; zero or a negative Id inserts a row and sets
		// tail.Id from RETURNING. The update leaves the stored Order as it is, since only SetOrder
		// changes it.
		if (tail.Id > 0)
		{
			con.Query(update, new
			{
				tail.Id,
				tail.TitlesJson,
				tail.Url,
				tail.TailType,
				tail.Module,
				tail.IconFileId,
				tail.CustomerId
			});
		}
		else
		{
			tail.Id = con.ExecuteScalar<long>(insert,
				new
				{
					tail.TitlesJson,
					tail.Url,
					tail.TailType,
					tail.Module,
					tail.Order,
					tail.IconFileId,
					tail.CustomerId
				});
		}

		return tail;
	}

	public MenuTail AddDefaultModuleMenuTail(MenuTail tail)
	{
		if (tail == null)
		{
			return null;
		}

		// Unlike Upsert's insert, IconFileId is not written here.
		var insert =
			$"INSERT INTO public.\"MenuTails\" (\"TitlesJson\", \"Url\", \"TailType\", \"Module\", \"Order\", \"CustomerId\") VALUES( :TitlesJson, :Url, :TailType, :Module, :Order, :CustomerId ) RETURNING \"Id\"; ";

		using var con = GetConnection();

		tail.Id = con.ExecuteScalar<long>(insert,
			new
			{
				tail.TitlesJson, tail.Url, tail.TailType, tail.Module, tail.Order, tail.CustomerId
			});

		return tail;
	}

	public void Delete(long id)
	{
		using var con = GetConnection();
		using var transaction = con.BeginTransaction();

		var param = new { entityType = EntityTypes.MenuTail, id };

		// The access-right rows of the tail go first, in the same transaction, so a failure in any
		// step rolls back all three deletes and the tail keeps its rights.
		try
		{
			con.Execute(
				"DELETE FROM public.\"RoleAccessRights\" WHERE \"EntityType\" = :entityType AND \"EntityId\" = :id",
				param, transaction);

			con.Execute(
				"DELETE FROM public.\"UserAccessRights\" WHERE \"EntityType\" = :entityType AND \"EntityId\" = :id",
				param, transaction);

			con.Execute("DELETE FROM public.\"MenuTails\" WHERE \"Id\" = :id", new { id }, transaction);

			transaction.Commit();
		}
		catch
		{
			transaction.Rollback();
			throw;
		}
	}

	public void SetOrder(IEnumerable<MenuTailOrder> orders)
	{
		ArgumentNullException.ThrowIfNull(orders);

		var update = @"UPDATE public.""MenuTails"" SET ""Order"" = :Order WHERE ""Id"" = :TailId ;";

		using var con = GetConnection();
		var transaction = con.BeginTransaction();

		// Each order is its own UPDATE inside one transaction; a TailId that matches no row
		// changes nothing.
		foreach (var order in orders)
		{
			con.Execute(update, new { order.Order, TailId = order.TailId }, transaction);
		}

		transaction.Commit();
	}

	public List<MenuTail> GetTails(long customerId, List<Modules> modules = null)
	{
		var strWhere = new List<string>(2) { @"""CustomerId"" = :CustomerId" };

		if (modules.FastAny())
		{
			// Modules are written into the SQL as their integer values, so modules with values 1
			// and 3 give "Module" in (1,3). A module filter is added only when FastAny reports
			// items.
			strWhere.Add("\"Module\" in (" + string.Join(",",
				modules.Select(x => ((int)x).ToString())) + ")");
		}

		var sql = _Select + "WHERE " + string.Join(" AND ", strWhere) + " ORDER BY \"Order\"";

		using var con = GetConnection();

		var result = con.Query<MenuTail>(sql, new { CustomerId = customerId });

		return result.ToList();
	}

	public MenuTail GetTailById(long id)
	{
		var sql =
			"SELECT \"Id\", \"Order\", \"TitlesJson\", \"Url\", \"TailType\", \"Module\", \"IconFileId\", \"CustomerId\", \"Order\" FROM public.\"MenuTails\" WHERE \"Id\" = :Id";

		using var con = GetConnection();
		// Returns null when no tail has the Id.
		var result = con.QueryFirstOrDefault<MenuTail>(sql, new { Id = id });

		return result;
	}

	public void SetModuleUrl(Modules module, string url)
	{
		// Every tail of the module gets the new Url, across all customers.
		var sql = "UPDATE public.\"MenuTails\" SET \"Url\" = :url WHERE \"Module\" = :module";
		using var con = GetConnection();

		con.Query<MenuTail>(sql, new { url, module });
	}
}
