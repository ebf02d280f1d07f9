/*
 * Reads counts and filter options for user profile lists from the storage SQL Server database,
 * using Dapper over a connection that each method opens with GetConnection and disposes before
 * returning. Many methods take an optional set of customer ids; when it holds any ids, they are
 * written into the SQL as an invariant-culture integer list for an IN clause, and when it is null
 * or empty no customer restriction is applied. Paged methods share one pattern: filters are
 * gathered into a list, the rows are ordered by id descending and cut with OFFSET/FETCH, and
 * Dapper splits each row at the Id column into a counter and its entity.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Dal.Users;

namespace Storage.Server.Dal.Impl.Profile
{
	/// <inheritdoc />
	public sealed partial class ProfileFiltersRepository : RepositoryBase, IProfileFiltersRepository
	{
		/// <summary> Конструктор </summary>
		public ProfileFiltersRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <inheritdoc />
		public IEnumerable<CounterContainer<Customer>> GetCustomerFilter(
			ICollection<int>? customerIds, 
			int count, 
			int offset, 
			string like)
		{
			// The same id list feeds two places: the subquery, so only those customers' users are
			// counted, and the outer filter, so only those customers are listed.
			var joinQuery = string.Empty;
			var whereConditions = new List<string>();
			if (customerIds?.FastAny() == true)
			{
				joinQuery = $"WHERE u.CustomerId IN ({customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})";
				whereConditions.Add($"c.Id IN ({customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
			}
			
			if (!string.IsNullOrEmpty(like))
			{
				whereConditions.Add($"c.Title like @like");
			}

			// LEFT JOIN keeps customers with no users in the page. With offset 20 and count 10,
			// rows 21 to 30 in descending id order are returned.
			var query = $@"	SELECT usr.Count, c.Id, c.Title
							FROM [dbo].[Customers] c with(nolock)
							LEFT JOIN (SELECT u.CustomerId, Count(*) as Count FROM [dbo].[Users] u with(nolock) {joinQuery} GROUP BY u.CustomerId) usr ON usr.CustomerId = c.Id 
							{(whereConditions.FastAny() ? $"WHERE {string.Join(" AND ", whereConditions)}" : string.Empty)}
							ORDER BY c.Id DESC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";

			using var connection = GetConnection();
			// Columns before Id (Count) fill the counter, and Id and Title fill the Customer. The
			// like parameter is always sent, as "%%" when like is empty, but the SQL only reads it
			// when the condition was added.
			return connection.Query<CounterContainer<Customer>, Customer, CounterContainer<Customer>>(query,
				(c, l) => { 
					c.Entity = l;
					return c;
				}, new
				{
					count,
					offset,
					like = $"%{like}%"
				}, splitOn: "Id");
		}

		/// <inheritdoc />
		public List<ProfileCountedFilter> GetDepartmentsFilter(int customerId)
		{
			// Users are counted per department through the relation table, keeping only
			// departments of the given customer, then joined back to Departments for the name.
			// Departments with no related users do not appear.
			var query = @"	SELECT gr.* , dip.Name 
								FROM (	SELECT Count(*) as Count, dur.DepartmentId as Id
										FROM [dbo].[DepartmentUserRelation] dur with(nolock)
										JOIN [dbo].[Users] u with(nolock) ON u.Id = dur.UserId
										JOIN [dbo].[Departments] d with(nolock) ON d.Id = dur.DepartmentId AND d.CustomerId = @customerId
										GROUP BY dur.DepartmentId) gr
								JOIN [dbo].[Departments] dip with(nolock) ON dip.Id = gr.Id";
			using var connection = GetConnection();
			return connection.Query<ProfileCountedFilter>(query, new
			{
				customerId
			}).ToList();
		}

        /// <inheritdoc />
        public async Task<List<ProfileCountedFilter>> GetEmailActivationFilterAsync(int customerId)
        {
            // The two queries split the customer's users on whether their contact email is null
            // (Id 0) or not null (Id 1).
            var emptyEmailQuery = $@"	SELECT count(*) 
								FROM [dbo].[Contacts] c with(nolock)
								JOIN [dbo].[Users] u with(nolock) ON u.ContactId = c.Id
								WHERE u.CustomerId = @customerId and Email IS NULL";

            var notEmptyEmail = $@"	SELECT count(*) 
								FROM [dbo].[Contacts] c with(nolock)
								JOIN [dbo].[Users] u with(nolock) ON u.ContactId = c.Id
								WHERE u.CustomerId = @customerId and Email IS NOT NULL";

            var response = new List<ProfileCountedFilter>();
            // Both scalar queries run one after the other on the same connection, so the result
            // always holds exactly two entries in this order.
            using (var connection = GetConnection())
            {
                response.Add(new ProfileCountedFilter
                {
                    Name = "Ожидание",
                    Count = await connection.ExecuteScalarAsync<int>(emptyEmailQuery, new
                    {
                        customerId
                    }).ConfigureAwait(false),
                    Id = 0
                });

                response.Add(new ProfileCountedFilter
                {
                    Name = "Активные",
                    Count = await connection.ExecuteScalarAsync<int>(notEmptyEmail, new
                    {
                        customerId
                    }).ConfigureAwait(false),
                    Id = 1
                });

                return response;
            }
        }

		/// <inheritdoc />
		public async Task<IEnumerable<CounterContainer<EmailActivationStatus>>> GetEmailActivationFilterAsync(ICollection<int>? customerIds)
		{
			var whereClause = string.Empty;
			if (customerIds?.FastAny() == true)
			{
				// The customer filter is added to the JOIN ON clause. Because the join is inner,
				// this narrows the counted rows just as a WHERE would.
				whereClause = $" AND u.CustomerId IN ({customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})";
			}

			// Users whose Status is -1 are left out of both counts; the interpolation writes the
			// literal -1 into the SQL.
			var confirmedQuery = " SELECT Count(*)\tFROM [dbo].[Contacts] c with(nolock) " +
						 		 $" JOIN [dbo].[Users] u with(nolock) ON u.[ContactId] = c.[Id] AND u.[Status] != {-1} {whereClause} " +
								 " WHERE c.[IsConfirmed] = 1";

            var query = " SELECT Count(*)\tFROM [dbo].[Contacts] c with(nolock) " +
						$" JOIN [dbo].[Users] u with(nolock) ON u.[ContactId] = c.[Id] AND u.[Status] != {-1} {whereClause} " +
						" WHERE c.[IsConfirmed] = 0";

			var response = new List<CounterContainer<EmailActivationStatus>>();
			using (var connection = GetConnection())
			{
                // The non-confirmed count is added first and the confirmed count second, so
                // callers get two entries in that order.
                response.Add(new CounterContainer<EmailActivationStatus>
                {
                    Count = await connection.ExecuteScalarAsync<int>(query).ConfigureAwait(false),
                    Entity = EmailActivationStatus.NonConrirmed
                });

				response.Add(new CounterContainer<EmailActivationStatus>
				{
					Count = await connection.ExecuteScalarAsync<int>(confirmedQuery).ConfigureAwait(false),
					Entity = EmailActivationStatus.Confirmed
				});

				return response;
			}
        }

		/// <inheritdoc />
		public IEnumerable<CounterContainer<UserPositionItem>> GetPositionFilter(ICollection<int>? customerIds,
			int count, int offset, string like)
		{
			var whereConditions = new List<string>();
			if (customerIds?.FastAny() == true)
			{
				whereConditions.Add($" u.CustomerId IN ({customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
			}
			
			if (!string.IsNullOrEmpty(like))
			{
				whereConditions.Add($"p.Position like @like");
			}

			
			// Count is the constant 0 here, so every position item comes back with a zero count.
			// Joining Users is needed only so the customer filter can refer to u.CustomerId.
			var query = $@"	SELECT 0 as Count, p.Id, p.Position FROM [dbo].[UserPositions] p with(nolock) 
							JOIN [dbo].[Users] u with(nolock) ON u.Id = p.UserId
							{SqlHelper.GetWhere(whereConditions)}
							ORDER BY p.Id DESC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";
			using var connection = GetConnection();
			return connection.Query<CounterContainer<UserPositionItem>, UserPositionItem, CounterContainer<UserPositionItem>>(query, (c, u) => {
				c.Entity = u;
				return c;
			}, new
			{
				count,
				offset,
				like = $"%{like}%"
			}, splitOn: "Id");
		}

		/// <inheritdoc />
		public IEnumerable<CounterContainer<User>> GetSupervisorFilter(ICollection<int>? customerIds,
			int count, int offset,
			string like)
		{
			var whereConditions = new List<string>();
			if (customerIds?.FastAny() == true)
			{
				whereConditions.Add($" u.CustomerId IN ({customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
			}
			
			if (!string.IsNullOrEmpty(like))
			{
				whereConditions.Add($"u.Name like @like");
			}
			
			// Position records are grouped by ParentUserId, giving each supervisor the number of
			// records that point to them. ParentUserId is aliased to Id so the split maps it onto
			// User.Id, and the customer and name filters apply to the supervisor's own user row.
			var query = $@"	SELECT p.Count, p.ParentUserId as Id , u.Name FROM (SELECT Count(*) as Count, p.ParentUserId FROM [dbo].[UserPositions] p with(nolock) GROUP BY p.ParentUserId) p
							JOIN [dbo].[Users] u with(nolock) ON u.Id = p.ParentUserId 
							{SqlHelper.GetWhere(whereConditions)}
							ORDER BY p.ParentUserId DESC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";
			using var connection = GetConnection();
			return connection.Query<CounterContainer<User>, User, CounterContainer<User>>(query, (c, u) => {
				c.Entity = u;
				return c;
			}, new
			{
				count,
				offset,
				like = $"%{like}%"
			}, splitOn: "Id");
		}

		/// <inheritdoc />
		public List<ProfileCountedFilter> GetUserStatusFilter(int customerId)
		{
			// One row per status that the customer's users have; statuses with no users are
			// absent. The status value becomes Id.
			var query = $@"	SELECT Count(*) as Count, Status as Id 
								FROM [dbo].[Users] with(nolock)
								WHERE CustomerId = @customerId
								GROUP BY Status";
			using var connection = GetConnection();
			var response = connection.Query<ProfileCountedFilter>(query, new
			{
				customerId
			}).ToList();
			// Names are not stored in the table, so each status id is turned into a display name
			// in memory after the query.
			foreach (var item in response)
			{
				item.Name = UserStatusNameMapper.MapToName(item.Id);
			}

			return response;
		}

		/// <inheritdoc />
		public IEnumerable<CounterContainer<UserStatus>> GetUserStatusFilter(ICollection<int>? customerIds)
		{
			var whereClause = string.Empty;
			if (customerIds?.FastAny() == true)
			{
				whereClause = $"WHERE CustomerId IN ({customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})";
			}
			
			// Status is aliased to Entity so Dapper maps it straight onto the counter's UserStatus
			// field. With no customer ids, all users are counted.
			var query = $@"	SELECT Count(*) as Count, Status as Entity 
								FROM [dbo].[Users] with(nolock)
								{whereClause}
								GROUP BY Status";
			using var connection = GetConnection();
			var response = connection.Query<CounterContainer<UserStatus>>(query).ToList();
			return response;
		}

		/// <inheritdoc />
		public int GetUserTypeFilter(UserType userType, ICollection<int>? customerIds)
		{
			// The type condition is always present, so the WHERE built from this list is never
			// empty. Customer ids, when given, add a second condition.
			var whereClause = new List<string>
			{
				"Type = @userType"
			};
			if (customerIds?.FastAny() == true)
			{
				whereClause.Add($"CustomerId IN ({customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))})");
			}
			
			var query = "SELECT COUNT(*) FROM [dbo].[Users] with(nolock) " + SqlHelper.GetWhere(whereClause);
			using var connection = GetConnection();
			// Returns a single count of users of the requested type.
			return connection.ExecuteScalar<int>(query, new
			{
				userType
			});
		}
	}
}
