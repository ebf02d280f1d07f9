/*
 * Builds the counters for the user list filters in one SQL round trip. Three single-row aggregate
 * subqueries, one for status and type, one for gender and one for e-mail confirmation, are cross
 * joined and mapped onto one UserAttributeCounters. Customer ids are formatted into the SQL text
 * as integers rather than passed as parameters, and a null or empty id set drops the customer
 * filter so that all users are counted.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Profile.Entities;

namespace Storage.Server.Dal.Impl.Profile
{
	public sealed partial class ProfileFiltersRepository
	{
		/// <summary>
		/// Counters of users by status, type, gender and e-mail confirmation in one row. Status and
		/// type count every user of the customers; gender counts active and banned users, also those
		/// of other customers holding a right on the customers; e-mail counts users not deleted.
		/// </summary>
		public async Task<UserAttributeCounters> GetUserAttributeCountersAsync(ICollection<int> customerIds)
		{
			// Invariant formatting keeps the inlined ids plain digits; for example ids 1 and 2
			// give the list "1,2".
			string customerIdsInJoin = customerIds.FastAny()
				? customerIds.ToInJoin(x => x.ToString(CultureInfo.InvariantCulture))
				: null;

			// No customer ids turns every customer filter into 1=1.
			string customerCondition = customerIdsInJoin == null
				? "1=1"
				: $"u.[CustomerId] IN ({customerIdsInJoin})";

			// Gender also counts users of any customer who hold an access right of type above
			// -4096 on one of the customers.
			string supervisorCondition = customerIdsInJoin == null
				? "1=1"
				: $"({customerCondition} OR u.[Id] IN (SELECT uar.[UserId] FROM [dbo].[UserAccessRights] uar with(nolock) " +
				  $"WHERE uar.[EntityId] IN ({customerIdsInJoin}) AND uar.[EntityType] = {(int)EntityTypes.Customer} AND uar.[Type] > {-4096}))";

			string statusProjection = "SELECT " +
			                          $"SUM(CASE WHEN u.[Status] = {(int)UserStatus.Active} THEN 1 ELSE 0 END) AS StatusActive, " +
			                          $"SUM(CASE WHEN u.[Status] = {(int)UserStatus.Ban} THEN 1 ELSE 0 END) AS StatusBan, " +
			                          $"SUM(CASE WHEN u.[Type] = {(int)UserType.Contact} THEN 1 ELSE 0 END) AS TypeContact, " +
			                          $"SUM(CASE WHEN u.[Type] = {(int)UserType.LDAP} THEN 1 ELSE 0 END) AS TypeLdap " +
			                          $"FROM [dbo].[Users] u with(nolock) WHERE {customerCondition}";

			string genderProjection = "SELECT " +
			                          $"SUM(CASE WHEN u.[Gender] = {(int)Gender.None} THEN 1 ELSE 0 END) AS GenderNone, " +
			                          $"SUM(CASE WHEN u.[Gender] = {(int)Gender.Male} THEN 1 ELSE 0 END) AS GenderMale, " +
			                          $"SUM(CASE WHEN u.[Gender] = {(int)Gender.Female} THEN 1 ELSE 0 END) AS GenderFemale " +
			                          $"FROM [dbo].[Users] u with(nolock) WHERE u.[Status] IN ({(int)UserStatus.Active}, {(int)UserStatus.Ban}) AND {supervisorCondition}";

			// The status and customer filter sits in the ON clause of an inner join, so it filters
			// rows just as a WHERE would.
			string emailProjection = "SELECT " +
			                         "SUM(CASE WHEN c.[IsConfirmed] = 0 THEN 1 ELSE 0 END) AS EmailNotConfirmed, " +
			                         "SUM(CASE WHEN c.[IsConfirmed] = 1 THEN 1 ELSE 0 END) AS EmailConfirmed " +
			                         "FROM [dbo].[Contacts] c with(nolock) JOIN [dbo].[Users] u with(nolock) ON u.[ContactId] = c.[Id] " +
			                         $"AND u.[Status] <> {(int)UserStatus.Deleted} AND {customerCondition}";

			// Each projection aggregates without GROUP BY, so the cross join is exactly one row; SUM
			// over no rows is NULL, hence ISNULL.
			var query = "SELECT ISNULL(s.StatusActive, 0) AS StatusActive, ISNULL(s.StatusBan, 0) AS StatusBan, " +
			            "ISNULL(s.TypeContact, 0) AS TypeContact, ISNULL(s.TypeLdap, 0) AS TypeLdap, " +
			            "ISNULL(g.GenderNone, 0) AS GenderNone, ISNULL(g.GenderMale, 0) AS GenderMale, ISNULL(g.GenderFemale, 0) AS GenderFemale, " +
			            "ISNULL(e.EmailNotConfirmed, 0) AS EmailNotConfirmed, ISNULL(e.EmailConfirmed, 0) AS EmailConfirmed " +
			            $"FROM ({statusProjection}) s CROSS JOIN ({genderProjection}) g CROSS JOIN ({emailProjection}) e";

			using var connection = GetConnection();
			// QuerySingleAsync throws unless exactly one row comes back, which the cross join of
			// aggregates always gives.
			return await connection.QuerySingleAsync<UserAttributeCounters>(query).ConfigureAwait(false);
		}
	}
}
