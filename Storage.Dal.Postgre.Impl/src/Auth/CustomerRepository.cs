/*
 * Reads and writes customer rows in PostgreSQL through Dapper, covering lookups, title and company
 * searches, paging with a matching count, inserts, updates, status-based deletion and the
 * parent/child tree built on ParentId. Each method opens its own connection from GetConnection,
 * runs one SQL command and disposes the connection when it returns, so calls share no state and
 * need no particular order. Queries build on two shared column lists, and Add also creates a
 * Realms row for a new top-level customer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;

namespace Storage.Dal.Postgre.Impl.Auth
{
	public sealed class CustomerRepository : RepositoryBase, ICustomerRepository
	{
		/// <summary>
		/// Plain column list with no join, so rows read through it leave ParentName unset.
		/// </summary>
		private const string Select =
			"SELECT c.\"Culture\",c.\"Id\", c.\"AuthType\",c.\"Status\", c.\"Title\", c.\"Company\", c.\"Description\", c.\"CreatedAt\",c.\"ParentId\",  c.\"IsParentSettings\",  c.\"OwnerId\",  c.\"Alias\",  c.\"Domain\", c.\"IsRoot\", c.\"RealmId\"  FROM public.\"Customers\" c ";

		/// <summary>
		/// Same columns plus the parent's Title as ParentName through a LEFT JOIN, so a top-level
		/// customer still comes back, with a null ParentName.
		/// </summary>
		private const string SelectParent =
			"SELECT c.\"Culture\",c.\"Id\",c.\"AuthType\", c.\"Status\", c.\"Title\", c.\"Company\", c.\"Description\", c.\"CreatedAt\", c.\"ParentId\", cp.\"Title\" as ParentName, c.\"IsParentSettings\", c.\"OwnerId\", c.\"Alias\", c.\"Domain\", c.\"IsRoot\", c.\"RealmId\" FROM public.\"Customers\" c " + 
			" LEFT JOIN public.\"Customers\" cp " + " ON cp.\"Id\" = c.\"ParentId\" ";

		public CustomerRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Matches on OwnerId with no LIMIT, so if one user owns several customers the first row
		/// the database returns wins; returns null when there is no match.
		/// </summary>
		public Customer GetByUserId(long userId)
		{
			using var sqlConnection = GetConnection();
			return sqlConnection.QueryFirstOrDefault<Customer>(SelectParent + " WHERE c.\"OwnerId\" = :userId", new { userId });
		}

		public Customer GetByAlias(string alias)
		{
			using var sqlConnection = GetConnection();
			return sqlConnection.QueryFirstOrDefault<Customer>(SelectParent + " WHERE c.\"Alias\" = :alias LIMIT 1", new { alias });
		}

		/// <summary>
		/// Sorting happens in memory after the query, and Dapper buffers rows by default, so they
		/// are all read before the using disposes the connection.
		/// </summary>
		public IEnumerable<Customer> List()
		{
			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(Select).OrderBy(x => x.Title);
		}

		/// <summary>
		/// With no search text, no condition is added, and the query returns up to 20 customers of
		/// any status. Text such as "acme" becomes "%acme%" for a case-insensitive substring match
		/// on Title.
		/// </summary>
		public IEnumerable<Customer> Search(string like)
		{
			var conditions = new List<string>();
			if(!string.IsNullOrEmpty(like))
			{
				like = $"%{like}%";
				conditions.Add("\"Title\" ILIKE :like");
			}

			var sql = Select + SqlHelper.GetWhere(conditions, " AND ") + " LIMIT(20)";
			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(sql, new { like });
		}

		/// <summary>
		/// Поиск активных клиентов (Status = 1)
		/// </summary>
		/// <param name="like">Строка поиска (ILIKE по Title)</param>
		/// <param name="accessibleIds">Идентификаторы клиентов, доступные для поиска. null - без ограничений по доступу</param>
		/// <returns>Список активных клиентов, соответствующих критериям поиска</returns>
		public IEnumerable<Customer> SearchActive(string like, ICollection<int> accessibleIds)
		{
			if(accessibleIds is {Count: 0})
				return Array.Empty<Customer>();

			// A null set skips the access filter, while a non-empty one is passed as an array and
			// matched with ANY.
			var accessFilter = accessibleIds is null ? string.Empty : " AND c.\"Id\" = ANY(:customerIds)";
			var searchFilter = string.IsNullOrEmpty(like) ? string.Empty : " AND c.\"Title\" ILIKE :like";

			var sql = $"{Select} WHERE c.\"Status\" = {(int) StorageStatus.ActiveStatus}{accessFilter}{searchFilter} ORDER BY c.\"Title\" LIMIT(20)";

			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(sql, new {customerIds = accessibleIds?.ToArray(), like = $"%{like}%"});
		}

		/// <summary>
		/// Title must match exactly; ParentId is filtered only when parentId is given, so a null
		/// parentId finds same-named customers under any parent.
		/// </summary>
		public List<Customer> GetByName(string name, long? parentId)
		{
			var conditions = new List<string>();
			conditions.Add("c.\"Title\"=:name");
			if(parentId != null)
			{
				conditions.Add("c.\"ParentId\"=:parentId");
			}

			var sql = SelectParent + SqlHelper.GetWhere(conditions, " AND ");

			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(sql, new {name, parentId}).ToList();
		}

		public Customer GetById(int id)
		{
			using var sqlConnection = GetConnection();
			return sqlConnection.QueryFirstOrDefault<Customer>(SelectParent + " WHERE c.\"Id\" = :id LIMIT 1", new {id});
		}

		public List<Customer> GetAll()
		{
			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(SelectParent).ToList();
		}

		/// <summary>
		/// The caller's object is changed and returned: RealmId may be set, and Id takes the value
		/// from RETURNING. Every new row is stored as active, whatever Status the object carries.
		/// </summary>
		public Customer Add(Customer customer)
		{
			ArgumentNullException.ThrowIfNull(customer);
			string sql;
			// Only a top-level client with no realm gets a new realm, and the Realms row is
			// inserted in the same command before the Customers row, which is linked to it through
			// RealmId. AuthType is not written, so that parameter is bound but unused by the SQL.
			if(customer is {ParentId: null, RealmId: null})
			{
				customer.RealmId = Guid.NewGuid();
				sql = "INSERT INTO public.\"Realms\" (\"Id\", \"Name\") VALUES (:RealmId, :Title);" +
					"INSERT INTO public.\"Customers\"(\"Title\", \"Company\",\"ParentId\", \"Status\",\"IsParentSettings\",\"Alias\",\"OwnerId\",\"Domain\",\"RealmId\") VALUES(:title, :company,:parentId, :status, :isParentSettings,:Alias,:OwnerId,:Domain,:RealmId) RETURNING \"Id\"";
			}
			else
			{
				sql = "INSERT INTO public.\"Customers\"(\"Title\", \"Company\",\"ParentId\", \"Status\",\"IsParentSettings\",\"Alias\",\"OwnerId\",\"Domain\") VALUES(:title, :company,:parentId, :status, :isParentSettings,:Alias,:OwnerId,:Domain) RETURNING \"Id\"";
			}

			using var sqlConnection = GetConnection();
			customer.Id = sqlConnection.ExecuteScalar<int>(sql, new
			{
				title = customer.Title, company = customer.Company, parentId = customer.ParentId, status = (int) StorageStatus.ActiveStatus,
				isParentSettings = customer.IsParentSettings,
				Alias = customer.Alias,
				OwnerId = customer.OwnerId,
				customer.Domain,
				customer.RealmId,
				AuthType =customer.AuthType is null ? (int?)null:(int)customer.AuthType
			});
			return customer;
		}

		public bool Update(Customer customer)
		{
			ArgumentNullException.ThrowIfNull(customer);
			// Stops a customer being saved as its own parent, for example Id 5 with ParentId 5,
			// which would loop the ParentId tree; a new object with Id 0 skips the check.
			if(customer.Id > 0 && customer.Id == customer.ParentId)
			{
				throw new ApiException(ApiStatusCode.Error, $"Can not save {customer.Id}");
			}

			using var sqlConnection = GetConnection();
			return sqlConnection.Execute("UPDATE public.\"Customers\" SET \"Title\" = :title, \"Alias\"=:Alias,\"Domain\"=:Domain, \"Company\" = :company, \"Description\" = :description, \"ParentId\" = :parentId,  \"Culture\" = :culture WHERE \"Id\" = :id",
				new
				{
					title = customer.Title, 
					company = customer.Company, 
					description = customer.Description,
					parentId = customer.ParentId, 
					id = customer.Id,
					AuthType = customer.AuthType is null ? (int?)null : (int)customer.AuthType,
					customer.Alias,
					customer.OwnerId,
					customer.Domain,
					customer.Culture
				}) > 0;
		}

		/// <summary>
		/// Takes a non-null owner and reports whether a row changed, unlike the other ChangeOwner
		/// overload, which accepts null and returns nothing.
		/// </summary>
		public bool ChangeOwner(long id, long ownerId)
		{
			using var sqlConnection = GetConnection();
			return sqlConnection.Execute($"UPDATE public.\"Customers\" SET \"OwnerId\"=:OwnerId  WHERE \"Id\" = :id",
						 new
						 {
							 id, OwnerId = ownerId
						 }) > 0;
		}

		/// <summary>
		/// A null type is stored as SQL NULL; otherwise the enum's integer value is written.
		/// </summary>
		public bool UpdateAuthType(int id, CustomerAuthType? type)
		{
			using var sqlConnection = GetConnection();
			return sqlConnection.Execute("UPDATE public.\"Customers\" SET \"AuthType\" = :AuthType  WHERE \"Id\" =:id",
						 new {AuthType=type is null ? (int?)null: (int)type, id}) > 0;
		}

		/// <summary>
		/// Only sets Status to Deleted, so the row stays in the table. The queries filtered on the
		/// active status stop returning it, but lookups by id, alias, owner or name still can.
		/// </summary>
		public bool Delete(int id)
		{
			var sql = $"Update public.\"Customers\" SET \"Status\" = {(int) StorageStatus.Deleted}"
				+ " WHERE \"Id\" = :id";
			using var sqlConnection = GetConnection();
			return sqlConnection.Execute(sql, new {id}) > 0;
		}

		/// <summary>
		/// Filters active customers on Company, not Title, and pages by Id order. For example,
		/// count 20 and offset 40 returns the 41st to 60th matching rows. Count(like) applies the
		/// same filter, so the two together give a page and its total.
		/// </summary>
		public IEnumerable<Customer> List(string like, int count, int offset)
		{
			var where = string.Empty;
			if(!string.IsNullOrEmpty(like))
			{
				where = " AND c.\"Company\" Ilike :like ";
			}

			like = $"%{like}%";
			const string order = "ORDER BY c.\"Id\"  OFFSET :offset ROWS FETCH NEXT :count ROWS ONLY";
			var sql = SelectParent
				+ $" WHERE c.\"Status\" = {(int) StorageStatus.ActiveStatus} {where} {order}";
			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(sql, new {count, offset, like});
		}

		/// <summary>
		/// Uses the same status and Company filter as the paged List so the total agrees with the
		/// pages.
		/// </summary>
		public int Count(string like)
		{
			var where = string.Empty;
			if(!string.IsNullOrEmpty(like))
			{
				where = " AND c.\"Company\" Ilike :like ";
			}

			like = $"%{like}%";
			var sql = $"SELECT Count(*) FROM public.\"Customers\" c"
				+ $" WHERE c.\"Status\" = {(int) StorageStatus.ActiveStatus} {where}";
			using var sqlConnection = GetConnection();
			return sqlConnection.QueryFirst<int>(sql, new {like});
		}

		/// <summary>
		/// Passing id leaves that customer out, so an update can check whether another active
		/// customer already uses the company name. For example, IsExists("Acme", 7) is true only if
		/// some active customer other than 7 has that exact Company.
		/// </summary>
		public bool IsExists(string company, int? id = null)
		{
			var where = string.Empty;
			if(id != null)
			{
				where = " AND \"Id\" <> :id ";
			}

			var sql = $"SELECT \"Id\" FROM public.\"Customers\" WHERE \"Status\" = {(int) StorageStatus.ActiveStatus} AND \"Company\" = @company {where} LIMIT 1";
			using var sqlConnection = GetConnection();
			return sqlConnection.Query(sql, new {company, id}).FastAny();
		}

		/// <summary>
		/// An empty collection returns an empty list without opening a connection. When the input
		/// is already an int array, it is used without copying.
		/// </summary>
		public IEnumerable<CounterContainer<int>> RolesCount(ICollection<int> customerIds)
		{
			if(!(customerIds as int[] ?? customerIds.ToArray()).FastAny())
			{
				return new List<CounterContainer<int>>(0);
			}

			var join = (customerIds as int[] ?? customerIds.ToArray()).ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
			// GROUP BY yields rows only for customers that have roles, so ids with no roles are
			// missing from the result rather than counted as zero.
			var sql = "SELECT Count(*) as Count, \"CustomerId\" as Entity FROM public.\"Roles\" " 
				+ $" WHERE \"CustomerId\" IN ({join}) GROUP BY \"CustomerId\"";
			using var sqlConnection = GetConnection();
			return sqlConnection.Query<CounterContainer<int>>(sql, commandType: CommandType.Text);
		}

		public IEnumerable<CounterContainer<int>> UsersCount(ICollection<int> customerIds)
		{
			if(!(customerIds as int[] ?? customerIds.ToArray()).FastAny())
			{
				return new List<CounterContainer<int>>(0);
			}

			var join = (customerIds as int[] ?? customerIds.ToArray()).ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
			// Counts only users whose status is active or in sign-up; customers with no such users
			// are missing from the result.
			var sql = $"SELECT Count(*) as Count, \"CustomerId\" as Entity FROM public.\"Users\" "
				+$" WHERE \"CustomerId\" IN ({join}) AND \"Status\" IN ({(int) StorageStatus.ActiveStatus},{(int) StorageStatus.SignUpStatus}) GROUP BY \"CustomerId\"";
			using var sqlConnection = GetConnection();
			return sqlConnection.Query<CounterContainer<int>>(sql, commandType: CommandType.Text);
		}

		/// <summary>
		/// Returns only direct children that are active, not deeper descendants.
		/// </summary>
		public IEnumerable<Customer> GetChild(int customerId)
		{
			var sql = SelectParent + 
				" WHERE c.\"ParentId\" =  :customerId AND c.\"Status\" = " + (int)StorageStatus.ActiveStatus;
			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(sql, new { customerId}, commandType: CommandType.Text);
		}

		public IEnumerable<Customer> All()
		{
			var sql = SelectParent +
			          " WHERE c.\"Status\" = " + (int)StorageStatus.ActiveStatus;
			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(sql, null, commandType: CommandType.Text);
		}

		/// <summary>
		/// Walks the tree downward from customerId: the starting row is always included whatever
		/// its status, and each further level joins only Status 1 children. A child of an inactive
		/// customer is therefore never reached. The final select takes fewer columns than Select,
		/// so Culture, OwnerId, Alias, Domain, IsRoot and RealmId stay at their defaults on the
		/// returned objects.
		/// </summary>
		public IEnumerable<Customer> GetFullChild(int customerId)
		{
			const string sql = "WITH RECURSIVE " +
                                    "ret AS( " +
                                    "SELECT * " +
                                    "FROM public.\"Customers\" " +
                                    " WHERE  \"Id\" = :customerId " +
                                    "UNION ALL " +
                                    "SELECT t.* " +
                                    "FROM  public.\"Customers\" t " +
                                    "INNER JOIN ret r " +
                                    "ON t.\"ParentId\" = r.\"Id\" and t.\"Status\"=1) " +
                                    "SELECT c.\"Id\",c.\"AuthType\", c.\"Status\", c.\"Title\", c.\"Company\", c.\"Description\", c.\"CreatedAt\", c.\"ParentId\", c.\"IsParentSettings\" " +
                                    "FROM ret c";

			using var sqlConnection = GetConnection();
			return sqlConnection.Query<Customer>(sql, new {customerId}, commandType: CommandType.Text);
		}

		public void SetParentSettings(int customerId, bool set)
		{
			const string sql = "UPDATE public.\"Customers\" " +
			                   "SET \"IsParentSettings\" = :set " +
			                   "WHERE \"Id\" = :customerId";
			using var sqlConnection = GetConnection();

			sqlConnection.Execute(sql, new {set, customerId});
		}

		/// <summary>
		/// An empty id set returns without touching the database. A null newParent makes every
		/// listed customer top-level.
		/// </summary>
		public void ChangeParent(int? newParent, ICollection<int> ids)
		{
			if(!ids.FastAny())
			{
				return;
			}

			var idsJoin = ids.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture));
			var sql = "UPDATE public.\"Customers\" " 
				+ $" SET  \"ParentId\" = :newParent WHERE \"Id\" IN ({idsJoin})";
			using var sqlConnection = GetConnection();
			sqlConnection.Execute(sql, new {newParent});
		}

		/// <summary>
		/// A null ownerId clears the owner. Nothing reports whether a row matched.
		/// </summary>
		public void ChangeOwner(int customerId, long? ownerId)
		{
			const string sql = "UPDATE public.\"Customers\" " +
			                   "SET \"OwnerId\" = :ownerId " +
			                   "WHERE \"Id\" = :customerId";
			using var sqlConnection = GetConnection();

			sqlConnection.Query(sql, new {customerId, ownerId}, commandType: CommandType.Text);
		}
	}
}
