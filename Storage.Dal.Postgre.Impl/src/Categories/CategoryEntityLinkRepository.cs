/*
 * Records which categories are attached to which entities in the CategoryEntityLinks table, using
 * Dapper over a connection that each method takes from the base class and disposes on return. The
 * reads share the _select column list, and most methods build their WHERE clause from a list of
 * conditions passed to SqlHelper.GetWhere with AND. Links can be removed by category, by one exact
 * key, or by entity. Removing by entity can also filter on the linked category's type and owner,
 * which needs a join to Category. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Dal;
using Storage.Server.Dal.Categories;
using Storage.Server.Dal.Entities;

namespace Storage.Dal.Postgre.Impl.Categories
{
	public sealed class CategoryEntityLinkRepository : RepositoryBase, ICategoryEntityLinkRepository
	{
		/// <summary>
		/// Column list shared by the reads; the names must match CategoryEntityLink properties for
		/// Dapper to map them.
		/// </summary>
		private const string _select = @"SELECT cel.""CategoryId"", cel.""EntityId"", cel.""EntityType"", cel.""OwnerId"", cel.""Timestamp"" FROM public.""CategoryEntityLinks"" cel ";

		public CategoryEntityLinkRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		public CategoryEntityLink Save(CategoryEntityLink item)
		{
			ArgumentNullException.ThrowIfNull(item, nameof(item));

			// Timestamp is not inserted, so the column gets whatever the table supplies; the
			// method returns the argument as passed.
			var query = @"INSERT INTO public.""CategoryEntityLinks"" (""CategoryId"", ""EntityId"", ""EntityType"", ""OwnerId"") SELECT :CategoryId, :EntityId, :EntityType, :OwnerId;";

			// EntityType is stored as its integer value.
			var queryParameter = new
			{
				CategoryId = item.CategoryId,
				EntityId   = item.EntityId,
				EntityType = (int)item.EntityType,
				OwnerId    = item.OwnerId
			};

			using var connection = GetConnection();

			connection.Execute(query, queryParameter, commandType: System.Data.CommandType.Text);

			return item;
		}

		public CategoryEntityLink Get(long categoryId, long entityId, EntityTypes entityType)
		{
			var queryParameters = new
			{
				CategoryId = categoryId,
				EntityId   = entityId,
				EntityType = entityType
			};

			var whereParts = new List<string>
			{
				@"cel.""CategoryId"" = :CategoryId",
				@"cel.""EntityId"" = :EntityId",
				@"cel.""EntityType"" = :EntityType"
			};

			var query = _select + SqlHelper.GetWhere(whereParts, " AND ");
			using var connection = GetConnection();
			// Returns null when no link matches all three keys.
			return connection.QueryFirstOrDefault<CategoryEntityLink>(query, queryParameters);
		}

		public List<CategoryEntityLink> GetByEntities(List<long> entityIds, EntityTypes entityType)
		{
			// The id list goes as one array parameter, and unnest turns it into rows for IN, so an
			// empty list matches nothing and an empty list is returned.
			var queryParameters = new
			{
				EntityIds  = entityIds,
				EntityType = (int)entityType
			};

			var whereParts = new List<string>
			{
				@"cel.""EntityId""  IN (SELECT unnest(:EntityIds))",
				@"cel.""EntityType"" = :EntityType"
			};

			var query = _select + SqlHelper.GetWhere(whereParts, " AND ");
			using var connection = GetConnection();
			return connection.Query<CategoryEntityLink>(query, queryParameters, buffered: true).ToList();
		}

		/// <summary>
		/// The ids are category ids: every link of each listed category is deleted, whichever
		/// entity or entity type it points to.
		/// </summary>
		public void RemoveById(List<long> ids)
		{
			var queryParameters = new
			{
				CategoryIds = ids
			};

			var whereParts = new List<string>
			{
				@"""CategoryId"" IN (SELECT unnest(:CategoryIds))",
			};

			var query = @"DELETE FROM public.""CategoryEntityLinks"" " + SqlHelper.GetWhere(whereParts, " AND ");
			using var connection = GetConnection();
			connection.Execute(query, queryParameters);
		}

		public void RemoveByEntity(long entityId, EntityTypes entityType, CategoryType? categoryType = null, long? ownerId = null)
		{
			var whereParts = new List<string>
			{
				@"cel.""EntityId"" = :EntityId",
				@"cel.""EntityType"" = :EntityType"
			};

			var queryParameterStorage = new DynamicParameters();
			queryParameterStorage.Add("EntityId", entityId);
			queryParameterStorage.Add("EntityType", (int)entityType);

			// Each filter narrows the delete to links whose category matches. Example:
			// categoryType User and ownerId 5 delete only this entity's links to User categories
			// owned by 5, while its links to System or Admin categories stay. Because of the join,
			// a link is deleted only when its category row exists.
			if (categoryType.HasValue)
			{
				whereParts.Add(@"c.""Type"" = :CategoryType");
				queryParameterStorage.Add("CategoryType", (int)categoryType.Value);
			}

			if (ownerId.HasValue)
			{
				whereParts.Add(@"c.""OwnerId"" = :OwnerId");
				queryParameterStorage.Add("OwnerId", ownerId.Value);
			}

			// Joins Category through USING so the optional filter can test c."Type". The join
			// condition is appended after the built WHERE, which always holds the two entity
			// conditions, so the leading AND is valid.
			var query = @"DELETE FROM public.""CategoryEntityLinks"" cel USING public.""Category"" c " + SqlHelper.GetWhere(whereParts, " AND ") + @" AND cel.""CategoryId"" = c.""Id"";";
			using var connection = GetConnection();
			connection.Execute(query, queryParameterStorage);
		}

		/// <summary>
		/// Deletes the links matching all three keys; when none matches, nothing changes and no
		/// error is raised.
		/// </summary>
		public void Remove(long categoryId, long entityId, EntityTypes entityType)
		{
			var queryParameters = new
			{
				CategoryId = categoryId,
				EntityId   = entityId,
				EntityType = entityType
			};

			var whereParts = new List<string>
			{
				@"""CategoryId"" = :CategoryId",
				@"""EntityId"" = :EntityId",
				@"""EntityType"" = :EntityType"
			};

			var query = @"DELETE FROM public.""CategoryEntityLinks"" " + SqlHelper.GetWhere(whereParts, " AND ");
			using var connection = GetConnection();
			connection.Execute(query, queryParameters);
		}
	}
}
