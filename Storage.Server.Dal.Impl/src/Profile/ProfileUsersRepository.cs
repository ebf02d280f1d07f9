/*
 * Counts and pages user profiles for a filtered listing by joining Users with Contacts, each
 * user's latest access-token time, usage metrics and quotas. GetCount and GetList both build their
 * WHERE clause from GetConditions plus an optional free-text LIKE condition, and pass the same set
 * of named parameters. GetList additionally joins Customers, orders rows by the column GetSort
 * picks, and limits them with TOP or OFFSET/FETCH. It then fills each returned row's Roles through
 * the injected role service. ID lists go into the SQL as inline IN lists, while dates, sizes and
 * the search text travel as parameters.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Profile;
using Storage.Server.Dal.Profile.Entities;

namespace Storage.Server.Dal.Impl.Profile
{
    public sealed class ProfileUsersRepository : RepositoryBase, IProfileUsersRepository
    {
        /// <summary>
        /// Used only by GetList, to load the roles of each returned user.
        /// </summary>
        private readonly IRoleService _roleService;

        public ProfileUsersRepository(IRoleService roleService)
            : base(ConstsRepositories.StorageServerConnection)
        {
            _roleService = roleService;
        }

        public int GetCount(ProfileUserConditions request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // GetConditions returns a new list, so appending the free-text condition here affects
            // only this query.
            List<string> conditions = GetConditions(request);

            string query = string.Empty;
            if (!string.IsNullOrWhiteSpace(request.Query))
            {
                // Wrapping the text in % makes LIKE a substring match, so "ann" becomes "%ann%"
                // and matches "Joanna". Without text, query stays empty; the parameter is still
                // passed but the SQL does not reference it.
                query = "%" + request.Query + "%";

                conditions.Add("(u.[Login] LIKE @query OR u.[Name] LIKE @query OR u.[Login] LIKE @query OR u.[ContactId] IN (SELECT [Id] FROM [dbo].[Contacts] c with(nolock) where c.[FullName] LIKE @query OR c.[Email] LIKE @query OR c.[PhoneNumber] LIKE @query ))");
            }

            // The act subquery gives each user's latest AccessTokens Timestamp. The LEFT JOINs
            // keep users with no tokens, metrics or quota, leaving those columns NULL so the
            // filters on them can still be applied.
            string sqlQuery = $@"	SELECT Count(*)
							FROM [dbo].[Users] u with(nolock)
							INNER JOIN [dbo].[Contacts] c with(nolock) ON c.[Id]=u.[ContactId]
							LEFT JOIN (SELECT UserId, MAX(Timestamp) as LastVisitDate  FROM [dbo].[AccessTokens] GROUP BY UserId) act ON act.UserId = u.Id
							LEFT JOIN [dbo].[UserMetrics] um ON um.UserId = u.Id
							LEFT JOIN [dbo].[UserQuotas] q ON q.Id = um.QuotaId
							{SqlHelper.GetWhere(conditions, " AND ")}";

            using (IDbConnection cnn = GetConnection())
            {
                // QuerySingle expects exactly one row, which a COUNT without GROUP BY always
                // returns.
                return cnn.QuerySingle<int>(
                    sqlQuery, new
                    {
                        query,
                        BirtdateFrom = request.BirtdateFrom,
                        BirtdateTo = request.BirtdateTo,
                        DateOfCreateFrom = request.DateOfCreateFrom,
                        DateOfCreateTo = request.DateOfCreateTo,
                        LastVisitDateFrom = request.LastVisitDateFrom,
                        LastVisitDateTo = request.LastVisitDateTo,
                        UsingQuotaSizeFrom = request.UsingQuotaSizeFrom,
                        UsingQuotaSizeTo = request.UsingQuotaSizeTo
                    }, commandType: CommandType.Text);
            }
        }

        public List<ProfileUserData> GetList(ProfileUserConditions request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var countString = string.Empty;
            string limitRequest = string.Empty;

            // A Count of zero means no limit. With Offset zero, TOP(Count) is placed after SELECT;
            // otherwise OFFSET/FETCH is appended after ORDER BY. Count 20 with Offset 40 returns
            // rows 41 to 60 of the sorted result.
            if (request.Count != 0)
            {
                if (request.Offset == 0)
                {
                    countString = " TOP (" + request.Count + ")";
                }
                else
                {
                    limitRequest += $" OFFSET {request.Offset} ROWS FETCH NEXT {request.Count} ROWS ONLY";
                }
            }

            List<string> conditions = GetConditions(request);

            string query = string.Empty;
            if (!string.IsNullOrWhiteSpace(request.Query))
            {
                query = "%" + request.Query + "%";

                conditions.Add("(u.[Login] LIKE @query OR u.[Name] LIKE @query OR u.[Login] LIKE @query OR u.[ContactId] IN (SELECT [Id] FROM [dbo].[Contacts] c with(nolock) where c.[FullName] LIKE @query OR c.[Email] LIKE @query OR c.[PhoneNumber] LIKE @query ))");
            }

            // The sort field and order come only from fixed strings in GetSort, never from caller
            // text, because they are interpolated into the SQL.
            GetSort(request, out var sortField, out var sortOrder);

            // countString sits right after SELECT and limitRequest after ORDER BY. OFFSET/FETCH is
            // valid in SQL Server only with an ORDER BY, which this query always has. The
            // Customers join supplies ct.[Title] for the CustomerName sort.
            string sqlQuery = $@"	SELECT {countString} u.[Id]
							,u.[CustomerId]
							,u.[ContactId]
							,u.[Login]
							,u.[Name]
							,c.[FirstName]
							,c.[Surname]
							,c.[MiddleName]
							,c.[Email]
							,c.[Type]
							,c.[Json]
							,u.[Status]
							,c.[FullName]							
							,c.[BirthDate]
							,c.[PhoneNumber]
							,c.[AddressId]
							,u.[Timestamp] as DateOfCreate
							,act.[LastVisitDate]
							,q.[Name] as QuotaName
							,q.[Size] as QuotaSize
							,um.[UsedMemory]
							,c.[IsConfirmed]
							FROM [dbo].[Users] u with(nolock)
							INNER JOIN [dbo].[Contacts] c with(nolock) ON c.[Id]=u.[ContactId]
							INNER JOIN [dbo].[Customers] ct ON ct.[Id] = u.[CustomerId]
							LEFT JOIN (SELECT UserId, MAX(Timestamp) as LastVisitDate  FROM [dbo].[AccessTokens] GROUP BY UserId) act ON act.UserId = u.Id
							LEFT JOIN [dbo].[UserMetrics] um ON um.UserId = u.Id
							LEFT JOIN [dbo].[UserQuotas] q ON q.Id = um.QuotaId
							{SqlHelper.GetWhere(conditions, " AND ")}
							ORDER BY {sortField} {sortOrder} {limitRequest}";

            using (IDbConnection cnn = GetConnection())
            {
                var list = cnn.Query<ProfileUserData>(sqlQuery, new
                {
                    query,
                    BirtdateFrom = request.BirtdateFrom,
                    BirtdateTo = request.BirtdateTo,
                    DateOfCreateFrom = request.DateOfCreateFrom,
                    DateOfCreateTo = request.DateOfCreateTo,
                    LastVisitDateFrom = request.LastVisitDateFrom,
                    LastVisitDateTo = request.LastVisitDateTo,
                    UsingQuotaSizeFrom = request.UsingQuotaSizeFrom,
                    UsingQuotaSizeTo = request.UsingQuotaSizeTo
                }, commandType: CommandType.Text).ToList();

                foreach (var item in list)
                {
                    // Makes one role-service call per returned row, passing a User that carries
                    // only Id and CustomerId, so a page of 50 users makes 50 calls.
                    item.Roles = _roleService.GetByUser(new User { Id = item.Id, CustomerId = item.CustomerId }, false).ToList();
                }

                return list;
            }
        }

        /// <summary>
        /// Maps SortField to a fixed column expression, defaulting to c.[FullName] for any value
        /// not listed; FullName and Name both sort by full name. A SortOrder of 1 yields DESC. Null
        /// or any other value leaves the order empty, and SQL Server then sorts ascending.
        /// </summary>
        private static void GetSort(ProfileUserConditions request, out string sortField, out string sortOrder)
        {
            sortField = "c.[FullName]";

            switch (request.SortField)
            {
                case ProfileSortField.FullName:
                case ProfileSortField.Name:
                    sortField = "c.[FullName]";
                    break;

                case ProfileSortField.Type:
                    sortField = "c.[Type]";
                    break;

                case ProfileSortField.Email:
                    sortField = "c.[Email]";
                    break;

                case ProfileSortField.Phone:
                    sortField = "c.[PhoneNumber]";
                    break;

                case ProfileSortField.Birthdate:
                    sortField = "c.[BirthDate]";
                    break;

                case ProfileSortField.Created:
                    sortField = "u.[Timestamp]";
                    break;

                case ProfileSortField.LastVisit:
                    sortField = "act.[LastVisitDate]";
                    break;

                case ProfileSortField.UserStatus:
                    sortField = "u.[Status]";
                    break;

                case ProfileSortField.QuotaName:
                    sortField = "q.[Name]";
                    break;

                case ProfileSortField.QuotaSize:
                    sortField = "q.[Size]";
                    break;

                case ProfileSortField.UsedMemory:
                    sortField = "um.[UsedMemory]";
                    break;

                case ProfileSortField.Login:
                    sortField = "u.[Login]";
                    break;

                case ProfileSortField.CustomerName:
                    sortField = "ct.[Title]";
                    break;
            }

            sortOrder = "";

            if (request.SortOrder != null)
            {
                if (request.SortOrder.Value == 1)
                {
                    sortOrder = "DESC";
                }
            }
        }

        /// <summary>
        /// Builds the conditions that callers join with AND. ID lists are formatted with the
        /// invariant culture and inlined as IN lists. Date and size bounds reference named
        /// parameters that the callers must supply.
        /// </summary>
        private static List<string> GetConditions(ProfileUserConditions request)
        {
            var conditions = new List<string>();

            if (request.CustomerIds.FastAny())
            {
                conditions.Add("u.CustomerId IN (" + request.CustomerIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
            }

            //user statuses
            if (request.UserStatuses.FastAny())
            {
                conditions.Add("u.Status IN (" + request.UserStatuses.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
            }
            else
            {
                // When no statuses are requested, the filter is limited to the status values 1 and
                // -2 instead of being dropped.
                conditions.Add("u.Status IN (1,-2)");
            }

            //roles
            if (request.Roles.FastAny() || request.RoleCustomerIds.FastAny(null))
            {
                // build condition for (UserHasAnyRole OR UserFromAnyCustomer)
                var roleOrCustomerConditions = new List<string>();

                if (request.Roles.FastAny())
                {
                    roleOrCustomerConditions.Add("EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] rur with(nolock) WHERE rur.UserId = u.Id AND rur.RoleId IN (" + request.Roles.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "))");
                }

                if (request.RoleCustomerIds.FastAny(null))
                {
                    roleOrCustomerConditions.Add("u.CustomerId IN (" + request.RoleCustomerIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
                }

                conditions.Add("(" + string.Join(" OR ", roleOrCustomerConditions) + ")");
            }

            if (request.PositionIds.FastAny())
            {
                conditions.Add("EXISTS(SELECT TOP 1 1 FROM [dbo].[UserPositions] up WHERE up.UserId = u.Id AND up.Id IN (" + request.PositionIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "))");
            }

            if (request.SupervisorIds.FastAny())
            {
                conditions.Add("EXISTS(SELECT TOP 1 1 FROM [dbo].[UserPositions] up WHERE up.UserId = u.Id AND up.ParentUserId IN (" + request.SupervisorIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "))");
            }

            if (request.RoleTypes.FastAny())
            {
                conditions.Add("EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] rur with(nolock) JOIN [dbo].[Roles] r with(nolock) ON rur.RoleId = r.Id WHERE rur.UserId = u.Id AND r.Type IN (" + request.RoleTypes.ToInJoin(x => x.ToString()) + "))");
            }

            if (request.UserTypes.FastAny())
            {
                conditions.Add("u.Type IN (" + request.UserTypes.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
            }

            if (request.Genders.FastAny())
            {
                conditions.Add("u.Gender IN (" + request.Genders.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
            }

            if (request.AddressIds.FastAny())
            {
                conditions.Add("c.AddressId IN (" + request.AddressIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
            }

            // Every date bound is strict, so a value equal to the bound is excluded. BirtdateFrom
            // 2000-01-01 00:00 leaves out a contact born at exactly that instant.
            if (request.BirtdateFrom != null)
            {
                conditions.Add("c.BirthDate > @BirtdateFrom");
            }

            if (request.BirtdateTo != null)
            {
                conditions.Add("c.BirthDate < @BirtdateTo");
            }

            if (request.DateOfCreateFrom != null)
            {
                conditions.Add("u.Timestamp > @DateOfCreateFrom");
            }

            if (request.DateOfCreateTo != null)
            {
                conditions.Add("u.Timestamp < @DateOfCreateTo");
            }

            if (request.LastVisitDateFrom != null)
            {
                // Users with no access tokens have a NULL LastVisitDate, which fails either
                // comparison, so any last-visit bound excludes them.
                conditions.Add("act.LastVisitDate > @LastVisitDateFrom");
            }

            if (request.LastVisitDateTo != null)
            {
                conditions.Add("act.LastVisitDate < @LastVisitDateTo");
            }

            if (request.QuotaIds.FastAny())
            {
                conditions.Add("um.QuotaId IN (" + request.QuotaIds.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)) + ")");
            }

            if (request.UsingQuotaSizeFrom != null)
            {
                // As with the dates, the bounds are strict. Users with no UserMetrics row have a
                // NULL UsedMemory, so any usage bound leaves them out.
                conditions.Add("um.UsedMemory > @UsingQuotaSizeFrom");
            }

            if (request.UsingQuotaSizeTo != null)
            {
                conditions.Add("um.UsedMemory < @UsingQuotaSizeTo");
            }

            return conditions;
        }
    }
}
