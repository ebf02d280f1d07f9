/*
 * Reads user profiles for listing. GetConditions turns a ProfileUserConditions filter into
 * predicate strings over the aliases u, c, qr and um. GetCount and GetList each build a query with
 * those joins and AND the predicates together. Id lists are inlined as literals, while dates,
 * sizes and the search text are bound by name from an anonymous object. GetList adds sorting,
 * paging and, when there is a search text, a UNION of two branches, then asks the role service for
 * each returned user's roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Profile.Entities;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Profile
{
	#region usings

	#endregion

	public sealed class ProfileUsersRepository : RepositoryBase, IProfileUsersRepository
	{
		private readonly IRoleService _roleService;

		public ProfileUsersRepository(
			IConnectionProvider connectionProvider, IRoleService roleService) : base(connectionProvider,
			ConstsRepositories.StorageServerConnection)
		{
			_roleService = roleService;
		}

		/// <inheritdoc />
		public int GetCount(ProfileUserConditions request)
		{

			ArgumentNullException.ThrowIfNull(request);

			var conditions = GetConditions(request);
			string query = string.Empty;
			if (!string.IsNullOrWhiteSpace(request.Query))
			{
				// The text is wrapped in % on both ends so ILIKE matches it anywhere without
				// regard to case: "ann" becomes "%ann%" and matches the login "Joanna". Here the
				// UserEmails lookup sits in the same OR group, whereas GetList splits it into a
				// separate UNION branch.
				query = "%" + request.Query + "%";
				conditions.Add(@"(u.""Login"" ILIKE :query OR u.""Name"" ILIKE :query OR u.""Login"" ILIKE :query OR u.""ContactId"" IN (SELECT ""Id"" FROM public.""Contacts"" c WHERE c.""FullName"" ILIKE :query OR c.""Email"" ILIKE :query OR c.""PhoneNumber"" ILIKE :query) OR u.""Id"" IN (SELECT ""UserId"" FROM public.""UserEmails"" WHERE ""Email"" ilike :query ))");
			}
			// Users joins Contacts with an inner join, so a user whose ContactId has no contact
			// row is not counted.
			string sql = $@"
	SELECT Count(*) 
	FROM public.""Users"" u 
	INNER JOIN public.""Contacts"" c ON c.""Id""=u.""ContactId""  
		
	LEFT JOIN public.""UserMetrics"" um ON um.""UserId"" = u.""Id""  
	LEFT JOIN public.""QuotaEntityRelations"" qr ON qr.""EntityId"" = u.""Id"" AND qr.""EntityType"" = 5  
	LEFT JOIN public.""UserQuotas"" q ON q.""Id"" = um.""QuotaId""  
	{SqlHelper.GetWhere(conditions, " AND ")} ";

			using var conn = GetConnection();
			return conn.QuerySingle<int>(sql, new
			{
				query = query,
				BirtdateFrom = request.BirtdateFrom,
				BirtdateTo = request.BirtdateTo,
				DateOfCreateFrom = request.DateOfCreateFrom,
				DateOfCreateTo = request.DateOfCreateTo,
				LastVisitDateFrom = request.LastVisitDateFrom,
				LastVisitDateTo = request.LastVisitDateTo,
				UsingQuotaSizeFrom = request.UsingQuotaSizeFrom,
				UsingQuotaSizeTo = request.UsingQuotaSizeTo,
			});
		}


		/// <inheritdoc />
		public List<ProfileUserData> GetList(ProfileUserConditions request)
		{
			ArgumentNullException.ThrowIfNull(request);

			string pag = string.Empty;
			// A Count of 0 turns paging off. Otherwise the numbers are inlined: Count 20 with
			// Offset 40 gives rows 41 to 60 of the sorted result.
			if (request.Count != 0)
			{
				pag += $" LIMIT {request.Count} OFFSET {request.Offset}";
			}

			var filterConditions = GetConditions(request);
			// The two lists are separate copies of the same filters, so each UNION branch below
			// gets its own search predicate without affecting the other.
			var userConditions = filterConditions.ToList();
			var queryConditions = filterConditions.ToList();

			var filterQuery = string.Empty;

			if (!string.IsNullOrWhiteSpace(request.Query))
			{
				filterQuery = "%" + request.Query + "%";
				string querySide = @"(u.""Login"" ILIKE :query OR u.""Name"" ILIKE :query OR u.""Login"" ILIKE :query OR u.""ContactId"" IN (SELECT ""Id"" FROM public.""Contacts"" c WHERE c.""FullName"" ILIKE :query OR c.""Email"" ILIKE :query OR c.""PhoneNumber"" ILIKE :query))";
				userConditions.Add(querySide);
				// The first branch finds users by login, name or contact fields, and the second by
				// any address in UserEmails; both apply the same filters.
				queryConditions.Add(@"u.""Id"" IN (SELECT ""UserId"" FROM public.""UserEmails"" WHERE ""Email"" ilike :query )");
			}

			// The default is contact FullName for any sort field not listed. With a search text,
			// ORDER BY runs on the outer derived table a, so the column must be named as sqlUser's
			// select list exposes it (DateOfCreate and QuotaName are aliases there), not through
			// the inner aliases.
			string orderFileld = @"c.""FullName""";
			switch (request.SortField)
			{
				case ProfileSortField.FullName:
				case ProfileSortField.Name:
					orderFileld = string.IsNullOrWhiteSpace(request.Query)
						? @"c.""FullName"""
						: @"a.""FullName""";
					break;
				case ProfileSortField.UserType:
					orderFileld = string.IsNullOrWhiteSpace(request.Query)
						? @"c.""Type"""
						: @"a.""Type""";
					break;
				case ProfileSortField.Email:
					orderFileld = string.IsNullOrWhiteSpace(request.Query) ? @"c.""Email""" : @"a.""Email""";
					break;
				case ProfileSortField.Phone:
					orderFileld = string.IsNullOrWhiteSpace(request.Query)
						? @"c.""PhoneNumber"""
						: @"a.""PhoneNumber""";
					break;
				case ProfileSortField.Birtdate:
					orderFileld = string.IsNullOrWhiteSpace(request.Query)
						? @"c.""BirthDate"""
						: @"a.""BirthDate""";
					break;
				case ProfileSortField.DateOfCreate:
					orderFileld = string.IsNullOrWhiteSpace(request.Query)
						? @"u.""Timestamp"""
						: @"a.DateOfCreate";
					break;
				case ProfileSortField.LastVisitDate:
					orderFileld = string.IsNullOrWhiteSpace(request.Query)
						? @"u.""LoginDate"""
						: @"a.""LoginDate""";
					break;
				case ProfileSortField.Status:
					orderFileld = string.IsNullOrWhiteSpace(request.Query) ? @"u.""Status""" : @"a.""Status""";
					break;
				case ProfileSortField.UsingQuotaName:
					orderFileld = string.IsNullOrWhiteSpace(request.Query)
						? @"q.""Name"""
						: @"a.QuotaName";
					break;
				case ProfileSortField.UsingQuotaSize:
					orderFileld = string.IsNullOrWhiteSpace(request.Query) ? @"q.""Size""" : @"a.QuotaSize";
					break;
				case ProfileSortField.UsingQuotaSizeKB:
					orderFileld = string.IsNullOrWhiteSpace(request.Query)
						? @"um.""UsedMemory"""
						: @"a.""UsedMemory""";
					break;
				case ProfileSortField.UserLogin:
					orderFileld = string.IsNullOrWhiteSpace(request.Query) ? @"u.""Login""" : @"a.""Login""";
					break;
				case ProfileSortField.CustomerName:
					// Only the unsearched query keeps the "ct" alias in scope; inside "a" the
					// Title column comes from the select list.
					orderFileld = string.IsNullOrWhiteSpace(request.Query) ? @"ct.""Title""" : @"a.""Title""";
					break;
			}

			// With no SortOrder, or any value other than 1, sorting is ascending with NULLs first;
			// 1 gives descending with NULLs last.
			string order = @" NULLS FIRST";
			if (request.SortOrder.HasValue)
			{
				if (request.SortOrder.Value == 1)
				{
					order = @"DESC NULLS LAST";
				}
			}

			// Dapper maps these column names onto ProfileUserData, and the outer table a exposes
			// them. The quota comes through QuotaEntityRelations, and Customers is an inner join,
			// so a user without a customer row is dropped.
			string sqlUser = $@"SELECT u.""Id"", u.""CustomerId"", u.""ContactId"", u.""Login"", u.""Name"", u.""LoginDate"", c.""FirstName"", c.""Surname"", c.""MiddleName"", c.""Email"", u.""Type"", c.""Json"", u.""Status"", c.""FullName"",c.""BirthDate"", c.""PhoneNumber"", c.""AddressId"" , u.""Timestamp"" as DateOfCreate, q.""Name"" as QuotaName, q.""Size"" as QuotaSize,um.""UsedMemory"",c.""IsConfirmed"", u.""PhotoId"", ct.""Title"" 
			FROM public.""Users"" u 
			INNER JOIN public.""Contacts"" c ON c.""Id""= u.""ContactId""  
			INNER JOIN public.""Customers"" ct ON ct.""Id"" = u.""CustomerId""  
			LEFT JOIN public.""UserMetrics"" um ON um.""UserId"" = u.""Id""  
			{" "} LEFT JOIN public.""QuotaEntityRelations"" qr ON qr.""EntityId"" = u.""Id"" AND qr.""EntityType"" = 5 {" "}
			LEFT JOIN public.""UserQuotas"" q ON q.""Id"" = qr.""QuotaId""  
			";

			string queryProfiles;
			if (string.IsNullOrWhiteSpace(request.Query))
			{
				queryProfiles = $"{sqlUser} {SqlHelper.GetWhere(userConditions, " AND ")} ORDER BY {orderFileld} {order} {pag}";
			}
			else
			{
				// UNION merges the branches without duplicate rows, so a user found both by
				// contact data and by e-mail appears once. ORDER BY and LIMIT/OFFSET then apply to
				// the merged set.
				queryProfiles = @"SELECT DISTINCT * FROM  " +
								$@"({sqlUser} {SqlHelper.GetWhere(userConditions, " AND ")} " +
								@" UNION " +
				 sqlUser + " " + SqlHelper.GetWhere(queryConditions, " AND ") + " ) a" +
				$@" ORDER BY {orderFileld} {order} {pag}";
			}

			using var conn = GetConnection();
			List<ProfileUserData> users = conn.Query<ProfileUserData>(queryProfiles, new
			{
				query = filterQuery,
				request.BirtdateFrom,
				request.BirtdateTo,
				request.DateOfCreateFrom,
				request.DateOfCreateTo,
				request.LastVisitDateFrom,
				request.LastVisitDateTo,
				request.UsingQuotaSizeFrom,
				request.UsingQuotaSizeTo
			}).ToList();

			// Roles are filled after the query with one GetByUser call per returned user, carrying
			// only Id and CustomerId, so the number of calls grows with the page size.
			if (users.FastAny())
			{
				foreach (var user in users)
				{
					user.Roles = _roleService.GetByUser(new User
					{
						Id = user.Id,
						CustomerId = user.CustomerId
					}, false).ToList();
				}
			}

			return users;
		}

		/// <summary>
		/// Builds a fresh list in a fixed order of bare predicates with no leading AND. Some of
		/// them reference c, qr and um, so the calling query must join Contacts,
		/// QuotaEntityRelations and UserMetrics under those aliases. The status predicate is always
		/// added, so the list is never empty.
		/// </summary>
		private static List<string> GetConditions(ProfileUserConditions request)
		{
			List<string> conditions = new List<string>();
			if (request.CustomerIds.FastAny())
			{
				// Ids are formatted with the invariant culture and inlined into the IN list
				// instead of being bound as parameters.
				conditions.Add(
					$@"u.""CustomerId"" IN ({request.CustomerIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
			}

			if (request.UserStatuses.FastAny())
			{
				conditions.Add(
					$@"u.""Status"" IN ({request.UserStatuses.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
			}
			else
			{
				// Для соединений и сотрудников идет автоматический выбор 
				conditions.Add(
					@"u.""Status"" IN (1,-2)");
			}

			if (request.Roles.FastAny())
			{
				conditions.Add(
					$@"EXISTS (SELECT ""Id"" FROM public.""RoleUserRelations"" rur WHERE rur.""UserId"" = u.""Id"" AND rur.""RoleId"" IN ({
						request.Roles.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))
					}) LIMIT 1)");
			}

			if (request.PositionIds.FastAny())
			{
				conditions.Add(
					$@"EXISTS ( SELECT up.""Id"" FROM public.""UserPositions"" up WHERE up.""UserId"" = u.""Id"" AND up.""Id"" IN ({
						request.PositionIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))
					}) LIMIT 1)");
			}

			if (request.SupervisorIds.FastAny())
			{
				conditions.Add(
					$@"EXISTS ( SELECT up.""Id"" FROM public.""UserPositions"" up WHERE up.""UserId"" = u.""Id"" AND up.""ParentUserId"" IN ({
						request.SupervisorIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))
					}) LIMIT 1)");
			}

			// Role ids and role customer ids form one OR group, so a user passes when either side
			// matches; the group is then ANDed with the rest.
			if (request.Roles.FastAny() ||
				request.RoleCustomerIds.FastAny())
			{
				List<string> sbRoles = new List<string>();
				if (request.Roles.FastAny())
				{
					sbRoles.Add(
						$@"EXISTS(SELECT rur.""Id"" FROM public.""RoleUserRelations"" rur WHERE rur.""UserId"" = u.""Id"" AND rur.""RoleId"" IN ({
							request.Roles.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))
						}))");
				}

				if (request.RoleCustomerIds.FastAny())
				{
					sbRoles.Add(
						$@"u.""CustomerId"" IN ({request.RoleCustomerIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
				}

				conditions.Add($"({String.Join(" OR ", sbRoles)})");
			}


			if (request.UserTypes.FastAny())
			{
				conditions.Add(
					$@"u.""Type"" IN ({request.UserTypes.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
			}

			if (request.Genders.FastAny())
			{
				conditions.Add(
					$@"u.""Gender"" IN ({request.Genders.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
			}

			if (request.AddressIds.FastAny())
			{
				conditions.Add(
					$@"c.""AddressId"" IN ({request.AddressIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
			}

			// Date and size bounds are strict: a user born exactly on BirtdateFrom is excluded.
			// The values are bound by name from the anonymous objects in GetCount and GetList.
			if (request.BirtdateFrom.HasValue)
			{
				conditions.Add(
					$@"c.""BirthDate"" > :BirtdateFrom");
			}

			if (request.BirtdateTo.HasValue)
			{
				conditions.Add(
					$@"c.""BirthDate"" < :BirtdateTo");
			}

			if (request.DateOfCreateFrom.HasValue)
			{
				conditions.Add(
					$@"u.""Timestamp"" > :DateOfCreateFrom");
			}

			if (request.DateOfCreateTo.HasValue)
			{
				conditions.Add(
					$@"u.""Timestamp"" < :DateOfCreateTo");
			}

			if (request.LastVisitDateFrom.HasValue)
			{
				conditions.Add(
					$@"u.""LoginDate"" > :LastVisitDateFrom");
			}

			if (request.LastVisitDateTo.HasValue)
			{
				conditions.Add(
					$@"u.""LoginDate"" < :LastVisitDateTo");
			}

			// Only users with a type 5 QuotaEntityRelations row whose QuotaId is in the list can
			// match this predicate.
			if (request.QuotaIds.FastAny())
			{
				conditions.Add(
					$@"qr.""QuotaId"" IN ({request.QuotaIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
			}

			if (request.UsingQuotaSizeFrom.HasValue)
			{
				conditions.Add(
					$@"um.""UsedMemory"" > :UsingQuotaSizeFrom");
			}

			if (request.UsingQuotaSizeTo.HasValue)
			{
				conditions.Add(
					$@"um.""UsedMemory"" < :UsingQuotaSizeTo");
			}

			// GetList copies this list into both of its branches, so the exclusion holds in each
			// of them.
			if (request.SkipIds.FastAny())
			{
				conditions.Add(
					$@"u.""Id"" NOT IN ({request.SkipIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture))})");
			}


			return conditions;
		}
	}
}
