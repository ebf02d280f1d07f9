/*
 * Reads, counts, toggles and deletes shared-link records in PostgreSQL through Dapper, always
 * narrowed by a list of permitted customer ids. Each read joins the tables in FromTables, adds a
 * WHERE clause that ExternalLinkStatisticsConditionsBuilder builds from the request, and then adds
 * its own select list, grouping or extra conditions. All public methods treat the customer list
 * the same way: an empty list means nothing is reachable, so reads return empty or zero and writes
 * return at once without a query. A null list passes that check, and in the write methods it adds
 * no customer restriction. Each call opens and disposes its own connection.
 */
using System.Collections.Concurrent;

using Dapper;

using Storage.Server.Contracts;
using Storage.Server.Contracts.Aggregation;
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;

using static Storage.Server.Contracts.Extensions.CommonExtensions;

namespace Storage.Dal.Postgre.Impl.Files
{
	/// <summary>
	/// Репозиторий статистики внешних ссылок.
	/// </summary>
	public sealed class ExternalLinkStatisticsRepository : RepositoryBase, IExternalLinkStatisticsRepository
	{
		/// <summary>
		/// Starts from each SharedLinks row, inner-joined to its SharedLinksExtended row and owning
		/// user, so links missing either are left out. The short link is an optional join, and so
		/// is the target entity: at most one of the Files, Documents and DocumentDirectories joins
		/// matches, chosen by sl.EntityType. The aliases sl, sle, u, file, doc and docdir are used
		/// by SelectFields and by the subqueries below.
		/// </summary>
		private static readonly string FromTables = $"""
FROM public."SharedLinks" sl
JOIN public."SharedLinksExtended" sle ON sle."SharedLinkId" = sl."Id"
JOIN public."Users" u ON u."Id" = sl."UserId"
LEFT JOIN public."ShortLinks" shortLink ON shortLink."EntityId" = sl."Id" AND shortLink."EntityType" = {SharedLinkEntityType}
LEFT JOIN public."Files" file ON file."Id" = sl."EntityId" AND sl."EntityType" = {FileEntityType}
LEFT JOIN public."Documents" doc ON doc."Id" = sl."EntityId" AND sl."EntityType" = {DocumentEntityType}
LEFT JOIN public."DocumentDirectories" docdir ON docdir."Id" = sl."EntityId" AND sl."EntityType" = {DirectoryEntityType}
""";
		/// <summary>
		/// Inclusive page-size bounds checked by ValidateCount.
		/// </summary>
		private const int MinCount = 1;
		private const int MaxCount = 200;
		/// <summary>
		/// Entity type codes written into the FromTables joins, compared with sl.EntityType and
		/// shortLink.EntityType.
		/// </summary>
		private const int FileEntityType = 1;
		private const int DocumentEntityType = 2;
		private const int DirectoryEntityType = 3;
		private const int SharedLinkEntityType = 56;
		/// <summary>
		/// Same text as the fallback literal in the EntityName COALESCE of SelectFields.
		/// </summary>
		private const string UnavailableEntityName = "Объект недоступен";
		/// <summary>
		/// HasPassword is true only for a non-null, non-empty password. At most one entity join
		/// matches, so each COALESCE picks that entity's value. If none matches, EntityName becomes
		/// the fallback text and OwnerId and ModifiedDate are null. RootFolderType uses
		/// DirectoryHierarchies to find the top-level directory (ParentId IS NULL) above the
		/// entity's directory. A link with no file or document directory falls back to sl.EntityId,
		/// which is the directory's own id for directory links. LIMIT 1 keeps the subquery to one
		/// value.
		/// </summary>
		private const string SelectFields = """
sl."Id", sl."Uid", sl."EntityId", sl."EntityType", sl."UserId",
sl."Timestamp", sl."ExpirationDate", sl."AccessType", sl."LifeTime", sl."UrlType",
(sl."Password" IS NOT NULL AND sl."Password" <> '') AS "HasPassword",
sle."IsEnabled", sle."LastAccessDate",
shortLink."Uid" AS "ShortUid",
COALESCE(file."Name", doc."Name", docdir."Name", 'Объект недоступен') AS "EntityName",
COALESCE(file."OwnerId", doc."OwnerId", docdir."OwnerId") AS "OwnerId",
COALESCE(file."Timestamp", doc."Date", docdir."Date") AS "ModifiedDate",
(
	SELECT root."Type"
	FROM public."DirectoryHierarchies" dh
	JOIN public."DocumentDirectories" root ON root."Id" = dh."ParentId" AND root."ParentId" IS NULL
	WHERE dh."DirectoryId" = COALESCE(file."DirectoryId", doc."DirectoryId", sl."EntityId")
	LIMIT 1
) AS "RootFolderType"
""";

		/// <summary>
		/// Every query here runs on the storage server connection.
		/// </summary>
		public ExternalLinkStatisticsRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Returns one page of links: validate, check customers, build filters, then order and
		/// page.
		/// </summary>
		public ICollection<ExternalLinkStatisticsItem> GetExternalLinkStatisticItems(ExternalLinkListRequest request, IEnumerable<int> allowedCustomerIds)
		{
			ArgumentNullException.ThrowIfNull(request);
			// Count outside 1..200 throws before any database work.
			ValidateCount(request.Count);

			// Materialized once because it is both checked and passed to the builder.
			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return new List<ExternalLinkStatisticsItem>();
			}

			var (where, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, customerIds);

			// Sort field and direction are pasted into ORDER BY as text, since SQL cannot bind
			// column names, so they come from the builder's mapping.
			var orderField = ExternalLinkStatisticsConditionsBuilder.GetSortField(request.SortField);
			var orderDirection = ExternalLinkStatisticsConditionsBuilder.GetSortOrder(request.SortOrder);
			var sql = $"SELECT {SelectFields} " +
				$"{FromTables} " +
				$"{SqlHelper.GetWhere(where, " AND ")} " +
				$"ORDER BY {orderField} {orderDirection} LIMIT :count OFFSET :offset";

			// Added to the builder's parameter bag. Example: Count 50 and Offset 100 return rows
			// 101–150 of the sorted set.
			parameters.Add("count", request.Count);
			parameters.Add("offset", request.Offset);

			using var connection = GetConnection();
			return connection.Query<ExternalLinkStatisticsItem>(sql, parameters).ToList();
		}

		/// <summary>
		/// Uses the same joins and filter as the page query, without ORDER BY or LIMIT, so the
		/// total matches the set being paged. Count is not validated here.
		/// </summary>
		public long GetCount(ExternalLinkListRequest request, IEnumerable<int> allowedCustomerIds)
		{
			ArgumentNullException.ThrowIfNull(request);

			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return 0;
			}

			var (where, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, customerIds);

			var sql = "SELECT COUNT(*) " +
				$"{FromTables} " +
				$"{SqlHelper.GetWhere(where, " AND ")}";

			using var connection = GetConnection();
			// COUNT(*) is bigint in PostgreSQL, hence long.
			return connection.ExecuteScalar<long>(sql, parameters);
		}

		/// <summary>
		/// Upserts IsEnabled: it inserts a SharedLinksExtended row when one is missing and updates
		/// it otherwise. Because rows come from a SELECT over SharedLinks, ids that don't exist, or
		/// that the customer join excludes, are skipped.
		/// </summary>
		public void SetEnabled(IEnumerable<long> ids, bool isEnabled, IEnumerable<int> allowedCustomerIds)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return;
			}

			// Ids are written into the SQL as a literal comma-separated list, not bound.
			var inJoin = ids.ToInJoin(x => x.ToString());
			// With a null list this is empty and every listed link is updated.
			var customerJoin = GetCustomerJoin(customerIds);
			var sql = "INSERT INTO public.\"SharedLinksExtended\" (\"SharedLinkId\", \"IsEnabled\") " +
				$"SELECT sl.\"Id\", :isEnabled FROM public.\"SharedLinks\" sl {customerJoin} WHERE sl.\"Id\" IN ({inJoin}) " +
				"ON CONFLICT (\"SharedLinkId\") DO UPDATE SET \"IsEnabled\" = EXCLUDED.\"IsEnabled\"";

			using var connection = GetConnection();
			connection.Execute(sql, new { isEnabled });
		}

		/// <summary>
		/// Removes the extended rows first, then the links, so no SharedLinksExtended row is left
		/// pointing at a removed link. Both statements use the same id list and customer filter, so
		/// they act on the same links.
		/// </summary>
		public void Delete(IEnumerable<long> ids, IEnumerable<int> allowedCustomerIds)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return;
			}

			var inJoin = ids.ToInJoin(x => x.ToString());
			// Uses the unaliased AND-subquery form because both DELETE statements name columns
			// without the sl alias.
			var customerJoin = GetCustomerFilter(customerIds);
			using var connection = GetConnection();
			connection.Execute($"DELETE FROM public.\"SharedLinksExtended\" WHERE \"SharedLinkId\" IN " +
				$"(SELECT \"Id\" FROM public.\"SharedLinks\" WHERE \"Id\" IN ({inJoin}) {customerJoin})");
			connection.Execute($"DELETE FROM public.\"SharedLinks\" WHERE \"Id\" IN ({inJoin}) {customerJoin}");
		}

		/// <summary>
		/// Counts matching links per EntityType, largest group first. The Key and Value aliases let
		/// Dapper build each KeyValuePair.
		/// </summary>
		public async Task<IEnumerable<KeyValuePair<EntityTypes, int>>> GetObjectTypesFilterCounterAsync(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds)
		{
			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return new List<KeyValuePair<EntityTypes, int>>();
			}

			var (where, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, customerIds);

			var sql = "SELECT COUNT(*) AS Value, sl.\"EntityType\" AS Key " +
				$"{FromTables}" +
				$"{SqlHelper.GetWhere(where, " AND ")}" +
				" GROUP BY sl.\"EntityType\" ORDER BY Value DESC";

			using var connection = GetConnection();
			return await connection.QueryAsync<KeyValuePair<EntityTypes, int>>(sql, parameters).ConfigureAwait(false);
		}

		/// <summary>
		/// Groups by the same root-directory subquery used for RootFolderType. Links with no root
		/// found fall into one group whose key is NULL.
		/// </summary>
		public async Task<IEnumerable<KeyValuePair<DirectoryType, int>>> GetRootDirectoryFilterCounterAsync(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds)
		{
			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return new List<KeyValuePair<DirectoryType, int>>();
			}

			var (where, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, customerIds);

			var sql = "SELECT COUNT(*) AS Value, " +
				$"""
					(SELECT root."Type"
					FROM public."DirectoryHierarchies" dh
					JOIN public."DocumentDirectories" root ON root."Id" = dh."ParentId" AND root."ParentId" IS NULL
					WHERE dh."DirectoryId" = COALESCE(file."DirectoryId", doc."DirectoryId", sl."EntityId")
					LIMIT 1) AS Key 
					""" +
				$"{FromTables}" +
				$"{SqlHelper.GetWhere(where, " AND ")}" +
				" GROUP BY Key ORDER BY Value DESC";

			using var connection = GetConnection();
			return await connection.QueryAsync<KeyValuePair<DirectoryType, int>>(sql, parameters).ConfigureAwait(false);
		}

		/// <summary>
		/// Counts matching links per creating user, largest first.
		/// </summary>
		public async Task<IEnumerable<KeyValuePair<long, int>>> GetUserFilterCounterAsync(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds)
		{
			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return new List<KeyValuePair<long, int>>();
			}

			var (where, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, customerIds);

			var sql = "SELECT COUNT(*) AS Value, sl.\"UserId\" AS Key " +
				$"{FromTables}" +
				$"{SqlHelper.GetWhere(where, " AND ")}" +
				" GROUP BY sl.\"UserId\" ORDER BY Value DESC";

			using var connection = GetConnection();
			return await connection.QueryAsync<KeyValuePair<long, int>>(sql, parameters).ConfigureAwait(false);
		}

		/// <summary>
		/// Expired means a non-null ExpirationDate at or before the current UTC time. Not expired
		/// means no date, or a later one. ExpirationDate is compared as a UTC timestamp without a
		/// zone.
		/// </summary>
		public async Task<long> GetExpirationStatusFilterCounterAsync(ExternalLinkListRequest request, bool isExpired, ICollection<int> allowedCustomerIds)
		{
			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return 0;
			}

			var (where, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, customerIds);
			if (isExpired)
			{
				where.Add("sl.\"ExpirationDate\" IS NOT NULL");
				where.Add("sl.\"ExpirationDate\" <= timezone('utc', now())");
			}
			else
			{
				where.Add("(sl.\"ExpirationDate\" IS NULL OR sl.\"ExpirationDate\" > timezone('utc', now()))");
			}

			var sql = "SELECT COUNT(*) as Value " +
				$"{FromTables}" +
				$"{SqlHelper.GetWhere(where, " AND ")}" +
				" ORDER BY Value DESC";

			using var connection = GetConnection();
			return await connection.ExecuteScalarAsync<long>(sql, parameters).ConfigureAwait(false);
		}

		/// <summary>
		/// Uses the same non-empty test as HasPassword, so a null password and an empty one both
		/// count as having none.
		/// </summary>
		public async Task<long> GetPasswordExistsFilterCounterAsync(ExternalLinkListRequest request, bool isExists, ICollection<int> allowedCustomerIds)
		{
			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return 0;
			}

			var (where, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, customerIds);

			where.Add(isExists
				? "(sl.\"Password\" IS NOT NULL AND sl.\"Password\" <> '')"
				: "(sl.\"Password\" IS NULL OR sl.\"Password\" = '')");

			var sql = "SELECT COUNT(*) as Value " +
				$"{FromTables}" +
				$"{SqlHelper.GetWhere(where, " AND ")}" +
				" ORDER BY Value DESC";

			using var connection = GetConnection();
			return await connection.ExecuteScalarAsync<long>(sql, parameters).ConfigureAwait(false);
		}

		public async Task<long> GetAccessTypeFilterCounterAsync(ExternalLinkListRequest request, AccessType accessType, ICollection<int> allowedCustomerIds)
		{
			var customerIds = allowedCustomerIds?.ToList();
			if (HasNoAccessibleCustomers(customerIds))
			{
				return 0;
			}

			var (where, parameters) = ExternalLinkStatisticsConditionsBuilder.Build(request, customerIds);
			where.Add("(sl.\"AccessType\" & :accessType) = :accessType");
			parameters.Add("accessType", (int)accessType);

			var sql = "SELECT COUNT(*) as Value " +
				$"{FromTables}" +
				$"{SqlHelper.GetWhere(where, " AND ")}" +
				" ORDER BY Value DESC";

			using var connection = GetConnection();
			return await connection.ExecuteScalarAsync<long>(sql, parameters).ConfigureAwait(false);
		}

		/// <summary>
		/// True only for an empty list. A null list returns false and so does not block the call.
		/// </summary>
		private static bool HasNoAccessibleCustomers(List<int> customerIds) => customerIds is not null && !customerIds.FastAny();

		/// <summary>
		/// Inner join on u, so only links whose user belongs to one of the customers stay.
		/// </summary>
		private static string GetCustomerJoin(List<int> customerIds)
		{
			if (customerIds is null)
			{
				return string.Empty;
			}
			var inJoin = customerIds.ToInJoin(x => x.ToString());
			return $"JOIN public.\"Users\" u ON u.\"Id\" = sl.\"UserId\" AND u.\"CustomerId\" IN ({inJoin})";
		}

		/// <summary>
		/// Subquery form for statements that can't join, filtering by UserId without a table alias.
		/// </summary>
		private static string GetCustomerFilter(List<int> customerIds)
		{
			if (customerIds is null)
			{
				return string.Empty;
			}
			var inJoin = customerIds.ToInJoin(x => x.ToString());
			return $"AND \"UserId\" IN (SELECT \"Id\" FROM public.\"Users\" WHERE \"CustomerId\" IN ({inJoin}))";
		}

		private static void ValidateCount(int count)
		{
			// Bounds are inclusive: 1 and 200 pass, 0 and 201 throw.
			if (count < MinCount || count > MaxCount)
			{
				throw new ArgumentOutOfRangeException(nameof(count), $"Count must be between {MinCount} and {MaxCount}.");
			}
		}
	}
}
