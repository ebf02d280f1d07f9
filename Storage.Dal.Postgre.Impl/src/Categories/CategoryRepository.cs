/*
 * Stores categories in the Category table and reads them with Dapper, and every query opens a
 * connection from the base class and disposes it on return. Save inserts when Id is 0 and writes
 * the generated key back; otherwise it updates name, description and color. Visibility depends on
 * type: System categories are shared, Admin ones belong to a customer and User ones to an owner.
 * GetByType adds an access-rights condition from SqlHelper for some types, while GetForPolicies
 * does not. GetByEntityPage merges an entity's direct categories with those inherited from its
 * folder chain, and returns a total and one page in a single result set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Categories;
using Storage.Server.Dal.Entities;
using Dapper;
using Storage.Server.Contracts;

namespace Storage.Dal.Postgre.Impl.Categories
{
	public sealed class CategoryRepository : RepositoryBase, ICategoryRepository
	{
		/// <summary>
		/// Only GetByType uses this prefix; the WHERE built by SqlHelper.GetWhere is appended after
		/// its trailing space.
		/// </summary>
		private const string _select = @"SELECT c.""Id"", c.""Name"", c.""CustomerId"", c.""Description"", c.""Color"", c.""Type"", c.""OwnerId"", c.""Timestamp"", c.""Created"", c.""AssignmentAvailability"" FROM public.""Category"" c ";

		public CategoryRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Returns the same instance, which holds the generated key after an insert. The insert
		/// writes Created but not Timestamp, and it stores a null Color as an empty string. The
		/// update passes Color as is, so a null color is written as null.
		/// </summary>
		public Category Save(Category item)
		{
			ArgumentNullException.ThrowIfNull(item, nameof(item));

			// Created and Timestamp are reset on every call, updates included, but the UPDATE
			// below writes only Name, Description and Color.
			item.Created   = DateTime.UtcNow;
			item.Timestamp = DateTime.UtcNow;

			var queryParameters = new
			{
				item.Name,
				item.CustomerId,
				item.Description,
				Type      = (int)item.Type,
				item.OwnerId,
				Color     = item.Color ?? string.Empty,
				item.Created,
				item.Timestamp
			};

			using var connection = GetConnection();

			// Id 0 marks a new row; the generated Id is written back into the item.
			if (item.Id == 0)
				item.Id = connection.ExecuteScalar<long>(
					@"INSERT INTO public.""Category"" (""Name"", ""CustomerId"", ""Description"", ""Type"", ""OwnerId"",  ""Created"", ""Color"") SELECT :Name, :CustomerId, :Description, :Type, :OwnerId, :Created, :Color RETURNING ""Id"";", queryParameters
					, commandType: System.Data.CommandType.Text);
			else
				connection.Execute(
					@"UPDATE public.""Category"" SET ""Name"" = :Name, ""Description"" = :Description, ""Color"" = :Color WHERE ""Id"" = :Id;", new
					{
						item.Id,
						item.Name,
						item.CustomerId,
						item.Description,
						Type      = (int)item.Type,
						item.OwnerId,
						item.Color,
						item.Timestamp
					}
					, commandType: System.Data.CommandType.Text);

			return item;
		}

		public List<Category> Get(List<long> ids)
		{
			return GetEntities<Category>(ids);
		}

		public List<CategoryShort> GetShorts(List<long> ids)
		{
			return GetEntities<CategoryShort>(ids);
		}

		/// <summary>
		/// The first row is the totals row, placed first by ResultOrder 0. It has Id 0 and counts
		/// all direct and inherited categories before paging, and the page rows carry TotalCount 0.
		/// Example: 3 direct categories, plus folders in the chain linking 4 different categories
		/// of which one is also direct, give 3 inherited rows and TotalCount 6. Offset 0 and size 5
		/// then return the totals row, the 3 direct rows and 2 inherited ones, ordered by type and
		/// id within each source.
		/// </summary>
		public List<CategoryEntityPageRow> GetByEntityPage(long entityId, EntityTypes entityType, long? directoryId, int offset, int size)
		{
			// Direct links come first with SourceOrder 0. folder_chain walks up from DirectoryId
			// through ParentId, with Depth 0 for the folder itself. A null directoryId gives an
			// empty chain, so only direct categories are returned.
			var query = @"WITH RECURSIVE direct_categories AS (
				SELECT c.""Id"", c.""Name"", c.""Description"", c.""Color"", c.""Type"", NULL::bigint AS ""SourceFolderId"", 0 AS ""SourceOrder""
				FROM public.""CategoryEntityLinks"" cel
				JOIN public.""Category"" c ON c.""Id"" = cel.""CategoryId""
				WHERE cel.""EntityId"" = :EntityId AND cel.""EntityType"" = :EntityType
			),
			folder_chain AS (
				SELECT d.""Id"", d.""ParentId"", 0 AS ""Depth""
				FROM public.""DocumentDirectories"" d
				WHERE d.""Id"" = :DirectoryId
				UNION ALL
				SELECT parent.""Id"", parent.""ParentId"", child.""Depth"" + 1
				FROM public.""DocumentDirectories"" parent
				JOIN folder_chain child ON child.""ParentId"" = parent.""Id""
			),
			inherited_categories AS (
				SELECT DISTINCT ON (c.""Id"") c.""Id"", c.""Name"", c.""Description"", c.""Color"", c.""Type"", cel.""EntityId"" AS ""SourceFolderId"", 1 AS ""SourceOrder""
				FROM public.""CategoryEntityLinks"" cel
				JOIN public.""Category"" c ON c.""Id"" = cel.""CategoryId""
				JOIN folder_chain fc ON fc.""Id"" = cel.""EntityId""
				WHERE cel.""EntityType"" = :DirectoryType
					AND NOT EXISTS (SELECT 1 FROM direct_categories d WHERE d.""Id"" = c.""Id"")
				ORDER BY c.""Id"", fc.""Depth"" 
			),
			all_categories AS (
				SELECT ""Id"", ""Name"", ""Description"", ""Color"", ""Type"", ""SourceFolderId"", ""SourceOrder"" FROM direct_categories
				UNION ALL
				SELECT ""Id"", ""Name"", ""Description"", ""Color"", ""Type"", ""SourceFolderId"", ""SourceOrder"" FROM inherited_categories
			),
			page AS (
				SELECT ""Id"", ""Name"", ""Description"", ""Color"", ""Type"", ""SourceFolderId"", ""SourceOrder""
				FROM all_categories
				ORDER BY ""SourceOrder"", ""Type"", ""Id""
				OFFSET :Offset LIMIT :Size
			),
			totals AS (
				SELECT COUNT(*)::bigint AS ""TotalCount"" FROM all_categories
			)
			SELECT totals.""TotalCount"", 0::bigint AS ""Id"", NULL::varchar(500) AS ""Name"",  NULL::varchar(2000) AS ""Description"",  NULL::varchar(64) AS ""Color"", NULL::integer AS ""Type"", NULL::bigint AS ""SourceFolderId"",  0 AS ""ResultOrder"", 0 AS ""SourceOrder"" FROM totals
			UNION ALL
			SELECT 0::bigint AS ""TotalCount"", page.""Id"", page.""Name"", page.""Description"", page.""Color"",  page.""Type"", page.""SourceFolderId"", 1 AS ""ResultOrder"", page.""SourceOrder"" FROM page ORDER BY ""ResultOrder"", ""SourceOrder"" NULLS LAST, ""Type"", ""Id"";";

			// A category linked to several folders in the chain appears once, with the
			// SourceFolderId of the nearest folder, because DISTINCT ON keeps its row with the
			// lowest Depth.
			using var connection = GetConnection();
			// DirectoryType limits inherited links to those made on folders. The totals query
			// always yields a row, so the list is never empty, even when the page is.
			return connection.Query<CategoryEntityPageRow>(query, new
			{
				EntityId = entityId,
				EntityType = (int)entityType,
				DirectoryId = directoryId,
				DirectoryType = (int)EntityTypes.Directory,
				Offset = offset,
				Size = size
			}, buffered: true).ToList();
		}

		/// <summary>
		/// The enum is sent as a short; an id with no row changes nothing.
		/// </summary>
		public void UpdateAssignmentAvailability(long id, CategoryAssignmentAvailability availability)
		{
			using var connection = GetConnection();
			connection.Execute(
				@"UPDATE public.""Category"" SET ""AssignmentAvailability"" = :Availability WHERE ""Id"" = :Id;", new
				{
					Id           = id,
					Availability = (short)availability
				}, commandType: System.Data.CommandType.Text);
		}

		/// <summary>
		/// Unlike GetByType, no access-rights condition is applied, and User categories are never
		/// included.
		/// </summary>
		public List<Category> GetForPolicies(long customerId)
		{
			using var connection = GetConnection();
			// Returns System categories for every customer plus Admin categories of this customer,
			// ordered by type, then name.
			return connection.Query<Category>(
				@"SELECT c.""Id"", c.""Name"", c.""CustomerId"", c.""Description"", c.""Color"", c.""Type"", c.""OwnerId"", c.""Timestamp"", c.""Created"", c.""AssignmentAvailability"" FROM public.""Category"" c WHERE c.""Type"" = :SystemType OR (c.""Type"" = :AdminType AND c.""CustomerId"" = :CustomerId) ORDER BY c.""Type"", c.""Name"";", new
				{
					SystemType = (int)CategoryType.System,
					AdminType  = (int)CategoryType.Admin,
					CustomerId = customerId
				}, buffered: true).ToList();
		}

		/// <summary>
		/// T is filled from the same column list; CategoryShort receives only the columns it has
		/// properties for.
		/// </summary>
		private List<T> GetEntities<T>(List<long> ids) where T : class
		{
			using var connection = GetConnection();

			// Ids are sent as one array expanded by unnest. A repeated id still yields its
			// category once, ids with no row are skipped, and rows come back in no set order.
			var query = @"SELECT c.""Id"", c.""Name"", c.""CustomerId"", c.""Description"", c.""Color"", c.""Type"", c.""OwnerId"", c.""Timestamp"", c.""Created"", c.""AssignmentAvailability"" FROM public.""Category"" c WHERE c.""Id"" IN (SELECT unnest(:Ids));";
			return connection.Query<T>(query, new { Ids = ids }, buffered: true).ToList();
		}

		/// <summary>
		/// With a type, the filter depends on that type. System adds the access-rights condition,
		/// Admin adds the customer match and that condition, and User adds only the owner match on
		/// user.Id. A type value outside these three is filtered by type alone.
		/// </summary>
		public List<Category> GetByType(CategoryType? type, long? customerId, User user)
		{
			ArgumentNullException.ThrowIfNull(user, nameof(user));

			var whereParts = new List<string>();
			var queryParameterStorage = new DynamicParameters();
			// Built once but used only for System and Admin; User categories are limited by owner
			// instead.
			var documentAccessRightsCondition = SqlHelper.GetConditionAccessRights(new GetWithAccessRights() { User = user },
				EntityTypes.Category, @"c.""Id""");

			if (type.HasValue)
			{
				whereParts.Add(@"c.""Type"" = :Type");
				queryParameterStorage.Add("Type", (int)type.Value);

				switch (type.Value)
				{
					case CategoryType.System:
					{
						whereParts.Add(documentAccessRightsCondition);
						break;
					}
					case CategoryType.Admin:
					{
						whereParts.Add(@"c.""CustomerId"" = :CustomerId");
						// A null customerId makes the comparison NULL, so no Admin category
						// matches.
						queryParameterStorage.Add("CustomerId", customerId);
						whereParts.Add(documentAccessRightsCondition);
						break;
					}
					case CategoryType.User:
					{
						whereParts.Add(@"c.""OwnerId"" = :OwnerId");
						queryParameterStorage.Add("OwnerId", user.Id);
						break;
					}
				}
			}
			else
			{
				// With no type given, the visible set is all System categories, the customer's
				// Admin categories when a customer is given, and the user's own User categories.
				var visibilityConditions = new List<string> { @"c.""Type"" = :SystemType" };
				queryParameterStorage.Add("SystemType", (int)CategoryType.System);

				if (customerId.HasValue)
				{
					visibilityConditions.Add(@"(c.""Type"" = :AdministrativeType AND c.""CustomerId"" = :CustomerId)");
					queryParameterStorage.Add("AdministrativeType", (int)CategoryType.Admin);
					queryParameterStorage.Add("CustomerId", customerId.Value);
				}

				if (user != null)
				{
					visibilityConditions.Add(@"(c.""Type"" = :UserType AND c.""OwnerId"" = :OwnerId)");
					queryParameterStorage.Add("UserType", (int)CategoryType.User);
					queryParameterStorage.Add("OwnerId", user.Id);
				}

				// Example: customerId 7 and user 42 give (Type = System OR (Type = Admin AND
				// CustomerId = 7) OR (Type = User AND OwnerId = 42)), with no access-rights
				// condition. Without customerId the Admin branch is left out, so no Admin category
				// is returned.
				whereParts.Add("(" + string.Join(" OR ", visibilityConditions) + ")");
			}

			var query = _select + SqlHelper.GetWhere(whereParts, " AND ") + ";";

			using var connection = GetConnection();
			return connection.Query<Category>(query, queryParameterStorage, buffered: true).ToList();
		}

		public void Remove(List<long> ids)
		{
			// An empty list performs no database call.
			if (!ids.FastAny()) return;

			using var connection = GetConnection();
			// Policy member rows that refer to the categories are removed in the same command,
			// before the categories themselves. Links in CategoryEntityLinks are not touched here.
			connection.Execute(
				@"DELETE FROM public.""ProhibitingPoliciesMembers"" WHERE ""EntityType"" = :CategoryEntityType AND ""EntityId"" IN (SELECT unnest(:Ids)); DELETE FROM public.""Category"" WHERE ""Id"" IN (SELECT unnest(:Ids));", new
				{
					Ids = ids,
					CategoryEntityType = (int)EntityTypes.Category
				}, commandType: System.Data.CommandType.Text);
		}
	}
}
