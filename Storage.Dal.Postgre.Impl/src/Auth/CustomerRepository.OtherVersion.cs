/*
 * Persists customers in the Customers table, which form a tree through ParentId, using Dapper over
 * PostgreSQL, and counts related Roles and Users rows per CustomerId. Reads build on two column
 * lists: Select for plain rows and SelectParent, which self-joins the parent row to fill
 * ParentName. Filters are either bound parameters or, for status values and id lists, integers
 * formatted into the SQL text. Deletion is soft, setting the Delete status, and several listing
 * methods keep only Active rows. Adding a root customer also creates its realm in the same command
 * batch, and each method opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;

namespace Storage.Dal.Postgre.Impl.Auth
{
    public sealed class CustomerRepository : RepositoryBase, ICustomerRepository
    {
        /// <summary>
        /// Plain customer columns with no parent name; the trailing space lets a WHERE clause
        /// follow directly.
        /// </summary>
        private const string Select = $"SELECT c.\"Culture\",c.\"Id\", c.\"AuthType\",c.\"Status\", c.\"Title\", c.\"Company\", c.\"Description\", c.\"CreatedAt\",c.\"ParentId\",  c.\"IsParentSettings\",  c.\"OwnerId\",  c.\"Alias\",  c.\"Domain\", c.\"IsRoot\", c.\"RealmId\"  FROM public.\"Customers\" c ";
        /// <summary>
        /// The LEFT JOIN keeps customers with no parent, whose ParentName is then null; cp."Title"
        /// is aliased ParentName so Dapper maps it onto that property.
        /// </summary>
        private const string SelectParent = $"SELECT c.\"Culture\",c.\"Id\",c.\"AuthType\", c.\"Status\", c.\"Title\", c.\"Company\", c.\"Description\", c.\"CreatedAt\", c.\"ParentId\", cp.\"Title\" as ParentName, c.\"IsParentSettings\", c.\"OwnerId\", c.\"Alias\", c.\"Domain\", c.\"IsRoot\", c.\"RealmId\" FROM public.\"Customers\" c " +
                                            " LEFT JOIN public.\"Customers\" cp " +
                                            " ON cp.\"Id\" = c.\"ParentId\" ";

        public CustomerRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// There is no LIMIT here, so when several customers share an owner the first row the
        /// database yields is returned, or null if none match.
        /// </summary>
        public Customer GetByUserId(long userId)
        {
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<Customer>($"{SelectParent} " +
                                                                $" WHERE c.\"OwnerId\" = :userId", new { userId });
            }
        }

        /// <summary>
        /// Looks up a single customer by exact Alias, including the parent's name, or returns null
        /// when none matches.
        /// </summary>
        public Customer GetByAlias(string alias)
        {
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<Customer>($"{SelectParent} " +
                                                                $" WHERE c.\"Alias\" = :alias LIMIT 1", new { alias });
            }
        }

        /// <summary>
        /// Sorting by Title is done in memory with LINQ after the whole table is read, and no
        /// status filter is applied, so rows of every status are returned.
        /// </summary>
        public IEnumerable<Customer> List()
        {
            using (var connection = GetConnection())
            {
                return connection.Query<Customer>(Select).OrderBy(x => x.Title);
            }
        }

        /// <summary>
        /// The Title filter is added only when like is non-empty; it is then wrapped in % for a
        /// case-insensitive ILIKE substring match, so "ab" becomes "%ab%", and LIMIT(20) caps the
        /// result.
        /// </summary>
        public IEnumerable<Customer> Search(string like)
        {
            // language=postgresql
            var filter = new List<string>();
            if (!string.IsNullOrEmpty(like))
            {
                like = $"%{like}%";
                filter.Add("\"Title\" ILIKE :like");
            }

            var sql = $"{Select} {filter.GetWhere()} LIMIT(20)";

            using (var connection = GetConnection())
            {
                return connection.Query<Customer>(sql, new { like });
            }
        }

        /// <summary>
        /// Title must always equal name exactly; passing a null parentId drops the parent condition
        /// entirely rather than limiting the result to customers without a parent.
        /// </summary>
        public List<Customer> GetByName(string name, long? parentId)
        {
            // language=postgresql
            var filter = new List<string>();
            filter.Add("c.\"Title\"=:name");

            if (parentId != null)
            {
                filter.Add("c.\"ParentId\"=:parentId");
            }

            var sql = $"{SelectParent} {filter.GetWhere()}";

            using (var connection = GetConnection())
            {
                return connection.Query<Customer>(sql, new { name, parentId }).ToList();
            }
        }

        /// <summary>
        /// Returns null when no customer has this id.
        /// </summary>
        public Customer GetById(int id)
        {
            using (var connection = GetConnection())
            {
                return connection.QueryFirstOrDefault<Customer>($"{SelectParent} " +
                                                                $" WHERE c.\"Id\" = :id LIMIT 1", new { id });
            }
        }


        /// <summary>
        /// Returns every customer with its parent's name, with no status filter.
        /// </summary>
        public List<Customer> GetAll()
        {
            using (var connection = GetConnection())
            {
                return connection.Query<Customer>(SelectParent).ToList();
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null customer and returns the same object with Id
        /// filled in.
        /// </summary>
        public Customer Add(Customer customer)
        {
            ArgumentNullException.ThrowIfNull(customer);
            string sql;

            // A customer with neither a parent nor a realm gets a fresh realm Guid stored on the
            // object, and the batch first inserts the Realms row named after Title, then the
            // customer that refers to it.
            if (customer.ParentId == null && customer.RealmId == null)
            {
                customer.RealmId = Guid.NewGuid();

                sql = "INSERT INTO public.\"Realms\" (\"Id\", \"Name\") VALUES (:RealmId, :Title);" +
                      "INSERT INTO public.\"Customers\"(\"Title\", \"Company\"," +
                      "\"ParentId\", \"Status\",\"IsParentSettings\",\"Alias\",\"OwnerId\",\"Domain\",\"RealmId\"" +
                      ") VALUES(:title, :company,:parentId, :status, :isParentSettings,:Alias,:OwnerId,:Domain,:RealmId)  RETURNING \"Id\"";
            }
            else
            {
                // This branch has no RealmId in its column list, so only the first branch writes
                // that column.
                sql = "INSERT INTO public.\"Customers\"(\"Title\", \"Company\"," +
                      "\"ParentId\", \"Status\",\"IsParentSettings\",\"Alias\",\"OwnerId\",\"Domain\"" +
                      ") VALUES(:title, :company,:parentId, :status, :isParentSettings,:Alias,:OwnerId,:Domain)  RETURNING \"Id\"";
            }

            using (var connection = GetConnection())
            {

                // Status is bound as the literal 1 rather than read from the object, and the Id
                // from RETURNING "Id" is assigned to customer.Id.
                customer.Id = connection.ExecuteScalar<int>(sql,
                    new
                    {
                        title = customer.Title,
                        company = customer.Company,
                        parentId = customer.ParentId,
                        status = 1,
                        isParentSettings = customer.IsParentSettings,
                        Alias = customer.Alias,
                        OwnerId = customer.OwnerId,
                        Domain = customer.Domain,
                        customer.RealmId,
                        AuthType = customer.AuthType == null ? (int?)null : (int)customer.AuthType
                    });

                return customer;
            }
        }

        public bool Update(Customer customer)
        {
            ArgumentNullException.ThrowIfNull(customer);
            // Rejects making a saved customer its own direct parent with a 400 ApiException; an Id
            // of 0 skips the check.
            if (customer.Id > 0 && customer.Id == customer.ParentId)
            {
                throw new ApiException(ApiStatusCode.Status400BadRequest, $"Can not save {customer.Id}");
            }

            // OwnerId, Status, AuthType and IsParentSettings are not in the SET list; they change
            // through ChangeOwner, Delete, UpdateAuthType and SetParentSettings.
            const string sql = "UPDATE public.\"Customers\" SET \"Title\" = :title, \"Alias\"=:Alias,\"Domain\"=:Domain, " +
                               "\"Company\" = :company, \"Description\" = :description, \"ParentId\" = :parentId,  \"Culture\" = :culture" +
                               " WHERE \"Id\" = :id";

            using (var connection = GetConnection())
            {

                // True when at least one row had this Id.
                return connection.Execute(sql,
                        new
                        {
                            title = customer.Title,
                            company = customer.Company,
                            description = customer.Description,
                            parentId = customer.ParentId,
                            id = customer.Id,
                            AuthType = customer.AuthType == null ? (int?)null : (int)customer.AuthType,
                            customer.Alias,
                            customer.OwnerId,
                            customer.Domain,
                            customer.Culture
                        }) > 0;
            }
        }

        /// <summary>
        /// This overload returns whether a row was updated; the one taking a nullable owner returns
        /// nothing.
        /// </summary>
        public bool ChangeOwner(long id, long ownerId)
        {
            using (var connection = GetConnection())
            {
                return connection.Execute("UPDATE public.\"Customers\" SET \"OwnerId\"=:OwnerId " +
                                          " WHERE \"Id\" = :id",
                        new
                        {
                            OwnerId = ownerId,
                            id
                        }) > 0;
            }
        }

        /// <summary>
        /// The enum is stored as its integer value, and a null type writes NULL to the column.
        /// </summary>
        public bool UpdateAuthType(int id, CustomerAuthType? type)
        {
            using (var connection = GetConnection())
            {
                return connection.Execute("UPDATE public.\"Customers\" SET \"AuthType\" = :AuthType" +
                                          " WHERE \"Id\" =:id",
                        new
                        {
                            AuthType = type == null ? (int?)null : (int)type,
                            id
                        }) > 0;
            }
        }

        /// <summary>
        /// Soft delete: the row stays and its Status becomes the integer value of Status.Delete,
        /// formatted into the SQL; true when a row matched.
        /// </summary>
        public bool Delete(int id)
        {
            // language=postgresql
            var sql = $"Update public.\"Customers\" SET \"Status\" = {Convert.ToInt32(Status.Delete)} " +
                      $"WHERE \"Id\" = :id";

            using (var connection = GetConnection())
            {
                return connection.Execute(sql, new { id }) > 0;
            }

        }

        /// <summary>
        /// Ordering by Id keeps OFFSET/FETCH pages consistent, so offset 40 with count 20 returns
        /// the 41st to 60th active customers; the optional filter matches Company with ILIKE, not
        /// Title as in Search.
        /// </summary>
        public IEnumerable<Customer> List(string like, int count, int offset)
        {
            var likeWhere = string.Empty;
            if (!string.IsNullOrEmpty(like))
            {
                likeWhere = " AND c.\"Company\" Ilike :like ";
            }

            // Always computed, but only referenced by the SQL when likeWhere was added.
            var like_ = $"%{like}%";

            // language=postgresql
            var sql = $"{SelectParent} " +
                      $" WHERE c.\"Status\" = {Convert.ToInt32(Status.Active)} {likeWhere} ORDER BY c.\"Id\" OFFSET :offset ROWS FETCH NEXT :count ROWS ONLY";
            using (var connection = GetConnection())
            {
                return connection.Query<Customer>(sql, new { count, offset, like = like_ });
            }
        }

        /// <summary>
        /// Uses the same Active-status and Company filter as the paged List, so the total lines up
        /// with its pages.
        /// </summary>
        public int Count(string like)
        {
            var likeWhere = string.Empty;
            if (!string.IsNullOrEmpty(like))
            {
                likeWhere = " AND c.\"Company\" Ilike :like ";
            }

            var like_ = $"%{like}%";

            // language=postgresql
            var sql = $"SELECT Count(*) FROM public.\"Customers\" c " +
                      $" WHERE c.\"Status\" = {Convert.ToInt32(Status.Active)} {likeWhere}";
            using (var connection = GetConnection())
            {
                return connection.QueryFirst<int>(sql, new { like = like_ });
            }
        }

        /// <summary>
        /// Checks for another active customer with exactly this Company; passing id excludes that
        /// row, so for company "X" and id 5 the result is true only if a different active customer
        /// uses "X".
        /// </summary>
        public bool IsExists(string company, int? id = null)
        {
            var idWhere = string.Empty;
            if (id != null)
            {
                idWhere = " AND \"Id\" <> :id ";
            }

            var sql = $"SELECT \"Id\" FROM public.\"Customers\" WHERE \"Status\" = {Convert.ToInt32(Status.Active)} " +
                      $"AND \"Company\" = @company {idWhere} LIMIT 1";

            using (var connection = GetConnection())
            {
                return connection.Query(sql, new { company, id }).FastAny();
            }
        }

        /// <summary>
        /// Reuses the collection when it is already an int[], otherwise copies it; an empty input
        /// returns an empty list without querying, so no empty IN () is ever built.
        /// </summary>
        public IEnumerable<CounterContainer<int>> RolesCount(ICollection<int> customerIds)
        {
            var ids = customerIds as int[] ?? customerIds.ToArray();
            if (!ids.FastAny())
            {
                return new List<CounterContainer<int>>(0);
            }

            //language=postgresql
            var sql = "SELECT Count(*) as Count, \"CustomerId\" as Entity FROM public.\"Roles\" " +
                      $" WHERE \"CustomerId\" IN ({ids.ToInJoin(x => x.ToString())}) GROUP BY \"CustomerId\"";

            using var connection = GetConnection();
            return connection.Query<CounterContainer<int>>(sql);
        }

        /// <summary>
        /// Same shape as RolesCount, but only users whose status is Active or Hidden are counted.
        /// </summary>
        public IEnumerable<CounterContainer<int>> UsersCount(ICollection<int> customerIds)
        {
            var ids = customerIds as int[] ?? customerIds.ToArray();
            if (!ids.FastAny())
            {
                return new List<CounterContainer<int>>(0);
            }


            var sql = $"SELECT Count(*) as Count, \"CustomerId\" as Entity FROM public.\"Users\" " +
                      $" WHERE \"CustomerId\" IN ({ids.ToInJoin(x => x.ToString())}) AND \"Status\" IN ({((int)Status.Active).ToString()},{((int)Status.Hidden).ToString()}) GROUP BY \"CustomerId\"";

            using var connection = GetConnection();
            return connection.Query<CounterContainer<int>>(sql);
        }

        /// <summary>
        /// Returns only direct children that are active, not deeper descendants.
        /// </summary>
        public IEnumerable<Customer> GetChild(int customerId)
        {
            var sql = $"{SelectParent} " +
                      $" WHERE c.\"ParentId\" =  :customerId AND c.\"Status\" = {Convert.ToInt32(Status.Active)}";
            using var connection = GetConnection();
            return connection.Query<Customer>(sql, new { customerId });
        }

        public IEnumerable<Customer> All()
        {
            var sql = $"{SelectParent} WHERE c.\"Status\" = {Convert.ToInt32(Status.Active)}";
            using var connection = GetConnection();
            return connection.Query<Customer>(sql);
        }

        /// <summary>
        /// The recursive query starts from the customer itself whatever its status, then repeatedly
        /// adds children with Status 1, so descendants below a non-matching child are not reached;
        /// the result includes the starting customer, and columns outside the final SELECT list,
        /// such as Alias or OwnerId, stay at their defaults.
        /// </summary>
        public IEnumerable<Customer> GetFullChild(int customerId)
        {
            //language=postgresql
            const string sql = @"WITH RECURSIVE ret AS(SELECT * FROM public.""Customers"" 
WHERE  ""Id"" = :customerId UNION ALL SELECT t.* FROM  public.""Customers"" t 
INNER JOIN ret r ON t.""ParentId"" = r.""Id"" and t.""Status""=1) 
SELECT c.""Id"",c.""AuthType"", c.""Status"", c.""Title"", c.""Company"", c.""Description"", c.""CreatedAt"", c.""ParentId"", c.""IsParentSettings"" FROM ret c";

            using var connection = GetConnection();
            return connection.Query<Customer>(sql, new { customerId });
        }

        /// <summary>
        /// Sets IsParentSettings for one customer; the affected row count is not checked.
        /// </summary>
        public void SetParentSettings(int customerId, bool set)
        {
            const string sql = "UPDATE public.\"Customers\" SET \"IsParentSettings\" = :set WHERE \"Id\" = :customerId";

            using (var connection = GetConnection())
            {
                connection.Execute(sql, new { set, customerId });
            }

        }

        /// <summary>
        /// Returns at once for an empty collection; a null newParent sets ParentId to NULL for
        /// every listed id.
        /// </summary>
        public void ChangeParent(int? newParent, ICollection<int> ids)
        {
            if (!ids.FastAny())
            {
                return;
            }

            var sql = $"UPDATE public.\"Customers\" SET  \"ParentId\" = :newParent WHERE \"Id\" IN ({ids.ToInJoin(x => x.ToString())})";

            using (var connection = GetConnection())
            {
                connection.Execute(sql, new { newParent });
            }
        }

        /// <summary>
        /// A null ownerId writes NULL to OwnerId; the UPDATE runs through Query and its result is
        /// discarded.
        /// </summary>
        public void ChangeOwner(int customerId, long? ownerId)
        {
            const string sql = "UPDATE public.\"Customers\" SET \"OwnerId\" = :ownerId WHERE \"Id\" = :customerId";

            using (var connection = GetConnection())
            {
                connection.Query(sql, new { customerId, ownerId });
            }

        }
    }
}
