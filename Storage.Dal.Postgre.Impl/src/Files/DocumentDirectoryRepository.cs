/*
 * Reads and writes directory rows in the PostgreSQL table DocumentDirectories through Dapper. It
 * covers tree walks (ancestors, descendants, roots), bulk creation, field updates, rights and
 * share flags, and one large filtered listing. GetLocal builds that listing from a request: it
 * collects WHERE fragments in lists, binds every value into one shared DynamicParameters, and
 * formats the result into the Select or SearchSelect template. Each public method opens its own
 * connection through GetConnection and disposes it before returning. A directory's Hash comes from
 * its name and parent via GetHash, and Save, IsExists, GetExists and GetCopyName all rely on it to
 * recognise existing rows.
 */
using Dapper;
using Npgsql;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Common;
using Storage.Server.Dal;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.ProhibitingPolicies;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Files
{
	/// <summary>
	/// Serves both the directory repository interface and the hierarchy-state interface from one
	/// class; the base constructor is given the storage server connection name.
	/// </summary>
	public sealed class DocumentDirectoryRepository : RepositoryBase, IDocumentDirectoryRepository, IDocumentHierarchyStateRepository
	{
		/// <summary>
		/// Same column list as in Select and SearchSelect, kept separate because the shared-to-me
		/// query selects from the dirs CTE instead of the table; keep the three lists in step when
		/// a column is added.
		/// </summary>
		private const string SelectFields = @"entity.""AuthorId"",entity.""Color"",entity.""Size"",entity.""SourceParentId"",entity.""SourceOwnerId"", entity.""Id"" ,entity.""Name"" ,entity.""Description"" ,entity.""ParentId"" ,entity.""Order"" ,entity.""Type"" ,entity.""CustomerId"" ,entity.""SendNotification"" ,entity.""IconId"" ,entity.""OwnerId"",entity.""PatternId"",entity.""Timestamp"",entity.""IsDeleted"", entity.""Hash"", entity.""HasRights"", entity.""Date"", entity.""HasShare""";

		/// <summary>
		/// The {0} slot receives extra computed columns, each starting with a comma (for example
		/// ",uf.\"EntityId\" IS NOT NULL as IsFavorite"). Formatting with string.Empty leaves no
		/// braces, so callers can append " {0}" and format a second time to insert the WHERE
		/// clause.
		/// </summary>
		private const string Select = @"SELECT entity.""AuthorId"",entity.""Color"",entity.""Size"",entity.""SourceParentId"",entity.""SourceOwnerId"", entity.""Id"" ,entity.""Name"" ,entity.""Description"" ,entity.""ParentId"" ,entity.""Order"" ,entity.""Type"" ,entity.""CustomerId"" ,entity.""SendNotification"" ,entity.""IconId"" ,entity.""OwnerId"",entity.""PatternId"",entity.""Timestamp"",entity.""IsDeleted"", entity.""Hash"", entity.""HasRights"", entity.""Date"", entity.""HasShare"" {0} FROM public.""DocumentDirectories"" AS entity  ";

		/// <summary>
		/// {0} takes the extra columns and {1} takes the candidate-id subquery from
		/// BuildSearchCandidates; the join keeps only rows whose Id is in that candidate set.
		/// </summary>
		private const string SearchSelect =
			@"SELECT entity.""AuthorId"",entity.""Color"",entity.""Size"",entity.""SourceParentId"",entity.""SourceOwnerId"", entity.""Id"" ,entity.""Name"" ,entity.""Description"" ,entity.""ParentId"" ,entity.""Order"" ,entity.""Type"" ,entity.""CustomerId"" ,entity.""SendNotification"" ,entity.""IconId"" ,entity.""OwnerId"",entity.""PatternId"",entity.""Timestamp"",entity.""IsDeleted"", entity.""Hash"", entity.""HasRights"", entity.""Date"", entity.""HasShare"" {0} FROM ({1}) AS candidate JOIN public.""DocumentDirectories"" AS entity ON entity.""Id"" = candidate.""Id"" ";

		/// <summary>
		/// Document sizes are summed and shifted right by 10 bits (whole KiB, rounded down), then
		/// the children's already-derived Size values are added. For example, documents totalling
		/// 5000 bytes give 4, and children of 10 and 3 bring it to 17. The UPDATE runs even though
		/// the final SELECT does not read it. IS DISTINCT FROM treats NULL as different, so a NULL
		/// size is always filled. target reads the snapshot taken before the update, so OldSize is
		/// the previous value. If the id does not exist, no row comes back.
		/// </summary>
		private const string RecalcSizeQuery = @"
WITH target AS (
	SELECT d.""Id"", d.""ParentId"", d.""CustomerId"", d.""Name"", d.""Size"" AS ""OldSize""
	FROM public.""DocumentDirectories"" d
	WHERE d.""Id"" = :id
),
calc AS (
	SELECT
		(COALESCE((SELECT SUM(doc.""Size"")
			FROM public.""Documents"" doc
			WHERE doc.""DirectoryId"" = :id), 0)::bigint >> 10)
		+ COALESCE((SELECT SUM(child.""Size"")
			FROM public.""DocumentDirectories"" child
			WHERE child.""ParentId"" = :id AND child.""Id"" <> :id), 0)::bigint AS ""NewSize""
),
updated AS (
	UPDATE public.""DocumentDirectories"" d
	SET ""Size"" = calc.""NewSize""
	FROM calc
	WHERE d.""Id"" = :id AND d.""Size"" IS DISTINCT FROM calc.""NewSize""
	RETURNING d.""Id""
)
SELECT t.""Id"", t.""ParentId"", t.""CustomerId"", t.""Name"", t.""OldSize"", calc.""NewSize""
FROM target t
CROSS JOIN calc;";

		/// <summary>
		/// Lightweight projection whose {0} receives a complete WHERE clause; it applies no
		/// IsDeleted filter.
		/// </summary>
		private readonly string _shortSelect = @" SELECT entity.""AuthorId"",entity.""Id"" ,entity.""Name"", entity.""ParentId"", entity.""Type"", entity.""OwnerId"" FROM public.""DocumentDirectories"" AS entity {0}";

		public DocumentDirectoryRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Loads short rows for the directories whose own Id is in ids, in whatever order the
		/// database returns them.
		/// </summary>
		public List<DirectoryShortParent> GetParents(List<long> ids)
		{
			// A null or empty list returns an empty result without opening a query.
			if (ids == null || !ids.FastAny())
			{
				return [];
			}

			var condition = new List<string>();
			using var context = GetConnection();

			// No values are bound here; the ids are numbers written straight into the SQL text.
			var p = new DynamicParameters();

			// A single id becomes an equality test; several ids become an IN list, e.g. [3,8]
			// gives entity."Id" IN (3,8).
			if (ids.Count == 1)
			{
				condition.Add($"entity.\"Id\"={ids.FirstOrDefault()}");
			}
			else
			{
				condition.Add("entity.\"Id\" IN (" + string.Join(",", ids) + ")");
			}

			var where = SqlHelper.GetWhere(condition);
			var sql2 = string.Format(CultureInfo.InvariantCulture, _shortSelect, where);

			return context.Query<DirectoryShortParent>(sql2, p).ToList();
		}

		/// <summary>
		/// Walks ParentId upward from id with a recursive CTE and returns the ancestor Ids in no
		/// guaranteed order.
		/// </summary>
		public ICollection<long> GetAllParents(long id)
		{
			using var context = GetConnection();
			const string sql = @"WITH RECURSIVE parent_tree AS (
			    -- Начинаем с указанного ID
			    SELECT ""Id"", ""ParentId""
			    FROM public.""DocumentDirectories""
			    WHERE ""Id"" = :id
			    
			    UNION ALL
			    
			    -- Рекурсивно получаем родительские записи
			    SELECT d.""Id"", d.""ParentId""
			    FROM public.""DocumentDirectories"" d
			    INNER JOIN parent_tree pt ON d.""Id"" = pt.""ParentId""
			)
			-- Выбираем всех родителей, исключая исходную запись
			SELECT ""Id"", ""ParentId""
			FROM parent_tree
			WHERE ""Id"" <> :id;";
			// The query returns Id and ParentId, but Query<long> maps only the first column, so
			// the caller receives just Ids.
			return context.Query<long>(sql, new { id }).ToArray();
		}

		/// <summary>
		/// Checks whether any ancestor, not the directory itself, has one of the given types,
		/// stopping at the first match or after 64 levels.
		/// </summary>
		public bool HasParentOfType(long id, ICollection<DirectoryType> types)
		{
			// An empty or null type set can never match, so the method answers false without a
			// database call.
			if (types == null || types.Count == 0)
			{
				return false;
			}

			using var context = GetConnection();
			// The anchor is the direct parent at depth 1, and each step climbs only while the
			// current level's type is not in :types. Example: child -> A (Folder) -> B (Trash)
			// with types [Trash]: A does not match, so B is read at depth 2, B matches and the
			// result is true.
			const string sql = @"
WITH RECURSIVE parent_tree AS (
	SELECT parent.""ParentId"", parent.""Type"", 1 AS ""Depth""
	FROM public.""DocumentDirectories"" child
	INNER JOIN public.""DocumentDirectories"" parent ON parent.""Id"" = child.""ParentId""
	WHERE child.""Id"" = :id

	UNION ALL

	SELECT parent.""ParentId"", parent.""Type"", tree.""Depth"" + 1
	FROM parent_tree tree
	INNER JOIN public.""DocumentDirectories"" parent ON parent.""Id"" = tree.""ParentId""
	WHERE tree.""Type"" <> ALL(:types)
		AND tree.""Depth"" < :maxDepth
)
SELECT EXISTS (
	SELECT 1
	FROM parent_tree
	WHERE parent_tree.""Type"" = ANY(:types)
);";

			// Enum values are cast to an int array so Npgsql binds an integer array usable with
			// ANY and ALL.
			return context.ExecuteScalar<bool>(sql,
				new
				{
					id,
					types = types.Select(x => (int)x).ToArray(),
					maxDepth = 64
				});
		}

		/// <summary>
		/// Returns every descendant as an (Id, ParentId) link ordered breadth first: shallowest
		/// depth first, then by Id.
		/// </summary>
		public List<DirectoryParentLink> GetAllDescendants(long id)
		{
			using var context = GetConnection();
			// The anchor takes direct children and skips a row that is its own parent. Excluding
			// :id at every level keeps the start directory out even if a cycle leads back to it,
			// and depth stops at 1000. DISTINCT ON keeps each Id once, at its shallowest depth.
			const string sql = @"WITH RECURSIVE tree AS (
				SELECT d.""Id"", d.""ParentId"", 1 AS depth
				FROM public.""DocumentDirectories"" d
				WHERE d.""ParentId"" = :id AND d.""Id"" <> :id

				UNION

				SELECT d.""Id"", d.""ParentId"", t.depth + 1
				FROM public.""DocumentDirectories"" d
				INNER JOIN tree t ON d.""ParentId"" = t.""Id""
				WHERE t.depth < 1000 AND d.""Id"" <> :id
			)
			SELECT ""Id"", ""ParentId"" FROM (
				SELECT DISTINCT ON (""Id"") ""Id"", ""ParentId"", depth FROM tree ORDER BY ""Id"", depth
			) x
			ORDER BY depth, ""Id"";";
			// An unknown id, or one with no children, yields an empty list.
			return context.Query<DirectoryParentLink>(sql, new { id }).ToList();
		}

		/// <summary>
		/// Same shape as GetParents but filters on ParentId, so it returns the direct children of
		/// every listed id, deleted rows included.
		/// </summary>
		public List<DirectoryShortParent> GetChildren(List<long> ids)
		{
			if (ids == null || !ids.FastAny())
			{
				return [];
			}

			var condition = new List<string>();
			using var context = GetConnection();

			var p = new DynamicParameters();

			if (ids.Count == 1)
			{
				condition.Add($"entity.\"ParentId\"={ids.FirstOrDefault()}");
			}
			else
			{
				condition.Add("entity.\"ParentId\" IN (" + string.Join(",", ids) + ")");
			}

			var where = SqlHelper.GetWhere(condition);
			var sql2 = string.Format(CultureInfo.InvariantCulture, _shortSelect, where);

			return context.Query<DirectoryShortParent>(sql2, p).ToList();
		}

		/// <summary>
		/// Bulk-inserts new directories. Rows are staged in a temporary table through binary COPY,
		/// then copied into DocumentDirectories in one INSERT ... SELECT, and the generated Ids are
		/// written back into the matching items. It must run on the connection that owns the
		/// caller's transaction.
		/// </summary>
		private static void InsertDirectories(List<DocumentDirectory> messages, NpgsqlConnection conn)
		{
			conn.Execute(@"CREATE TEMPORARY TABLE ""tmp_insert_documentdirectories"" (
	""Id"" bigint,
	""AuthorId"" bigint NOT NULL,
	""Color"" character varying(10) NULL,
	""Name"" character varying(256) NOT NULL,
	""Hash"" character varying(64) NOT NULL,
	""Description"" character varying(2000) NOT NULL,
	""ParentId"" BIGINT NULL,
	""Order"" integer DEFAULT 0 NOT NULL,
	""IconId"" bigint,
	""CustomerId"" int  NOT NULL,
	""SendNotification"" boolean DEFAULT false,
	""Type"" integer DEFAULT 0 NOT NULL,
	""PatternId"" bigint,
	""OwnerId"" BIGINT NOT NULL,
	""HasRights"" boolean DEFAULT false,
	""SourceParentId"" BIGINT NULL,
	""SourceOwnerId"" BIGINT NULL,
	""Date"" timestamp without time zone NULL);");

			// Values must be written in exactly the column order of the temporary table above;
			// binary COPY matches by position, not by name.
			using (var writer = conn.BeginBinaryImport(@"copy tmp_insert_documentdirectories from STDIN (FORMAT BINARY)"))
			{
				foreach (var message in messages)
				{
					writer.StartRow();
					// New items carry Id 0 here; this column is not copied into the real table,
					// where the database assigns the Id.
					writer.Write(message.Id);
					WriteData(message.AuthorId, writer);
					WriteString(message.Color, writer);
					writer.Write(message.Name);
					writer.Write(message.Hash);
					// Description is NOT NULL in the staging table, so a null description becomes
					// an empty string.
					WriteString(message.Description ?? string.Empty, writer);
					WriteData(message.ParentId, writer);
					writer.Write(message.Order);
					WriteData(message.IconId, writer);
					writer.Write(message.CustomerId);
					writer.Write(message.SendNotification);
					// Type is written as its integer value to match the integer column.
					writer.Write((int)message.Type);
					WriteData(message.PatternId, writer);
					WriteData(message.OwnerId, writer);
					writer.Write(message.HasRights);
					WriteData(message.SourceParentId, writer);
					WriteData(message.SourceOwnerId, writer);
					// Date is always the current UTC time, not any value held on the item.
					writer.Write(DateTime.UtcNow);
				}

				// Complete finishes the COPY; disposing the importer without it cancels the import
				// and no rows are staged.
				writer.Complete();
				writer.Close();
			}

			// Inserts only staged rows whose (OwnerId, Hash) pair is not already present; skipped
			// items keep Id 0. RETURNING gives the new Id with its Hash so callers can be matched.
			const string sqlFinal = @"with ins as(
	INSERT INTO public.""DocumentDirectories"" (
		""AuthorId"",""Color"",""Name"",""Hash"" ,""Description"" ,""ParentId"" ,""Order"" ,""IconId"" ,""CustomerId"" ,""SendNotification"" ,""Type"",""PatternId"",""OwnerId"",""HasRights"",""SourceParentId"",""SourceOwnerId"",""Date"")
	SELECT
		""AuthorId"",""Color"",""Name"",""Hash"" ,""Description"" ,""ParentId"" ,""Order"" ,""IconId"" ,""CustomerId"" ,""SendNotification"" ,""Type"",""PatternId"",""OwnerId"",""HasRights"",""SourceParentId"",""SourceOwnerId"",""Date""
	FROM tmp_insert_documentdirectories as dd2 
    WHERE NOT EXISTS(SELECT ""Id"" FROM public.""DocumentDirectories"" AS dd   where dd.""OwnerId"" =dd2.""OwnerId"" AND dd.""Hash"" =dd2.""Hash"")	
	returning ""Id"", ""Hash""
)
select ""Id"", ""Hash"" from ins;";

			foreach (var inserted in conn.Query<InsertedDirectoryMap>(sqlFinal))
			{
				// Inserted rows are matched back by Hash, so when two items share a Hash only the
				// first of them receives the Id.
				var message = messages.FirstOrDefault(x => x.Hash == inserted.Hash);
				if (message != null)
				{
					message.Id = inserted.Id;
				}
			}
		}

		/// <summary>
		/// Writes a text column, sending SQL NULL for a null string.
		/// </summary>
		private static void WriteString(string value, NpgsqlBinaryImporter writer)
		{
			if (value == null)
			{
				writer.WriteNull();
				return;
			}

			writer.Write(value);
		}

		/// <summary>
		/// Writes a bigint column, sending SQL NULL when the nullable value is empty; non-nullable
		/// long arguments convert implicitly.
		/// </summary>
		private static void WriteData(long? value, NpgsqlBinaryImporter writer)
		{
			if (!value.HasValue)
			{
				writer.WriteNull();
				return;
			}

			writer.Write(value.Value);
		}

		/// <summary>
		/// Persists a batch. Items with Id 0 are inserted together, and all others are updated one
		/// at a time. The same list is returned, with Hash filled in and new Ids set in place.
		/// </summary>
		public List<DocumentDirectory> Save(List<DocumentDirectory> items)
		{
			// A null list throws ArgumentNullException before any connection is opened.
			ArgumentNullException.ThrowIfNull(items);
			var directoriesToInsert = new List<DocumentDirectory>(items.Count);
			using (var context = GetConnection())
			{
				foreach (var dir in items)
				{
					var name = dir.Name;
					var parentId = dir.ParentId;
					// The hash is computed only when missing, so an existing hash is kept even if
					// Name or ParentId has changed.
					if (string.IsNullOrEmpty(dir.Hash))
					{
						string hash = GetHash(name, parentId);
						dir.Hash = hash;
					}

					if (dir.Id == 0)
					{
						directoriesToInsert.Add(dir);
					}
					else
					{
						// Overwrites most columns from the item and sets Timestamp to UTC now;
						// CustomerId, PatternId and Date are left unchanged.
						const string sql =
							@"UPDATE public.""DocumentDirectories""SET ""AuthorId""=:AuthorId,""Color""=:Color,""Size""=:Size,""SourceParentId""=:SourceParentId,""SourceOwnerId""=:SourceOwnerId,""Name""=:Name, ""Hash""=:Hash,""OwnerId""=:OwnerId ,""Description""=:Description,""Timestamp""=timezone('utc', now()) ,""ParentId""=:ParentId ,""Type""=:Type ,""IconId""=:IconId ,""SendNotification"" = :SendNotification ,""Order""=:Order ,""HasRights""=:HasRights WHERE ""Id""=:Id";
						// Each update commits on its own; only the insert step below runs inside a
						// transaction.
						context.Execute(sql, dir);
					}
				}

				if (directoriesToInsert.FastAny())
				{
					using var transaction = context.BeginTransaction();
					try
					{
						if (directoriesToInsert.Count > 0)
						{
							// Binary import needs the concrete NpgsqlConnection beneath the pooled
							// connection wrapper.
							InsertDirectories(directoriesToInsert, GetUnderlyingPgConnection(context));
						}

						transaction.Commit();
					}
					catch (Exception)
					{
						// Rolling back discards any rows inserted before the failure; the bare
						// throw keeps the original stack trace.
						transaction.Rollback();
						throw;
					}
				}
			}

			return items;
		}

		/// <summary>
		/// Updates existing rows only. An item with Id 0 matches no row, and OwnerId, ParentId,
		/// Type and the source columns are never changed here.
		/// </summary>
		public List<DocumentDirectory> Update(List<DocumentDirectory> items)
		{
			ArgumentNullException.ThrowIfNull(items);
			using (var context = GetConnection())
			{
				foreach (var dir in items)
				{
					var name = dir.Name;
					var parentId = dir.ParentId;
					// As in Save, a hash already on the item is kept; a new one is computed only
					// when it is empty.
					if (string.IsNullOrEmpty(dir.Hash))
					{
						string hash = GetHash(name, parentId);
						dir.Hash = hash;
					}

					const string sql =
						@"UPDATE public.""DocumentDirectories""SET ""AuthorId""=:AuthorId,""Color""=:Color,""Size""=:Size  ,""Description""=:Description,""Hash""=:Hash,""Name""=:Name,""Timestamp""=timezone('utc', now()) ,""IconId""=:IconId ,""SendNotification"" = :SendNotification ,""Order""=:Order  WHERE ""Id""=:Id";
					context.Execute(sql, dir);
				}

				return items;
			}
		}

		/// <summary>
		/// Moves every directory owned by userId to customerId in a single statement.
		/// </summary>
		public void ChangeCustomer(int customerId, long userId)
		{
			using var context = GetConnection();
			const string sql =
				@"UPDATE public.""DocumentDirectories"" SET  ""CustomerId""=:customerId  WHERE ""OwnerId""=:userId";
			context.Execute(sql, new { customerId, userId });
		}

		/// <summary>
		/// Returns all top-level directories that are not deleted, across every owner and customer.
		/// </summary>
		public List<DocumentDirectory> GetAllRoots()
		{
			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) + " {0}";
			var condition = new List<string>();
			using var context = GetConnection();
			condition.Add("entity.\"ParentId\" IS NULL AND entity.\"IsDeleted\"=false");
			var where = SqlHelper.GetWhere(condition);
			var sql2 = string.Format(CultureInfo.InvariantCulture, sql, where);

			return context.Query<DocumentDirectory>(sql2).ToList();
		}

		/// <summary>
		/// Keyset paging: pass the last Id of the previous page as afterId. For example, afterId
		/// 500 and count 100 give the next 100 Ids above 500 with no Size, ascending, limited to
		/// the listed container types.
		/// </summary>
		public List<long> GetAllNullSize(int count, long afterId)
		{
			var sql = @"SELECT ""Id"" FROM public.""DocumentDirectories""  WHERE ""Id"" > :afterId AND ""Size"" IS NULL " +
			          $@" AND ""Type"" IN ({(int)DirectoryType.Folder},{(int)DirectoryType.UserRoot}
			                               ,{(int)DirectoryType.Personal},{(int)DirectoryType.Root}
			                               ,{(int)DirectoryType.Trash},{(int)DirectoryType.GlobalTrash}) " +
			          @" ORDER BY ""Id""  LIMIT :count";

			using (var context = GetConnection())
			{
				var items = context.Query<long>(sql, new
				{
					count,
					afterId
				}).ToList();
				return items;
			}
		}

		/// <summary>
		/// Hashes the name alone for a top-level directory and "name_parentId" otherwise. "Docs"
		/// under parent 42 hashes "Docs_42", so the same name under different parents gives
		/// different hashes, and the owner plays no part.
		/// </summary>
		private static string GetHash(string name, long? parentId)
		{
			var hash = name.GetSha1Hash();
			if (parentId.HasValue)
			{
				hash = $"{name}_{parentId}".GetSha1Hash();
			}

			return hash;
		}

		/// <summary>
		/// Reads template directories ordered by Order; only the selected columns are set on the
		/// resulting objects.
		/// </summary>
		private List<DocumentDirectory> GetPatterns()
		{
			using var context = GetConnection();
			var p = new DynamicParameters();

			var sql =
				@"SELECT ""Id"" ,""Name"" ,""Description"" ,""ParentId"" ,""Order"" ,""Type""  ,""IconId""  FROM public.""DirectoryPatterns"" AS entity  ORDER By ""Order"" ";
			return context.Query<DocumentDirectory>(sql, p).ToList();
		}

		/// <summary>
		/// Returns Ids of folders shared with the user; a null user yields an empty list without a
		/// query.
		/// </summary>
		public List<long> GetSharedToMe(User user)
		{
			if (user == null)
			{
				return new List<long>(0);
			}

			using var context = GetConnection();
			var p = new DynamicParameters();

			// SqlHelper builds the statement and may add its own parameters to p; the type and
			// user values are added afterwards.
			var sql = SqlHelper.GetSharedEntityIds(user, p, false);

			// Dapper strips a leading ':' or '@' from parameter names, so ":type" binds to :type
			// in the SQL.
			p.Add(":type", (int)EntityTypes.Folder);
			p.Add(":userId", user.Id);

			return context.Query<long>(sql, p).ToList();
		}

		/// <summary>
		/// Sets HasShare on every listed directory in one statement; an empty list does nothing.
		/// </summary>
		public void UpdateShare(List<long> ids, bool hasShare)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var sql = @"UPDATE public.""DocumentDirectories"" SET ""HasShare""=:hasShare WHERE ""Id"" IN (" +
			          string.Join(",", ids) + ") ";
			using var context = GetConnection();
			context.Execute(sql, new { hasShare });
		}

		/// <summary>
		/// Finds sibling directories whose names are equal, or where one name is the other plus "
		/// Old". The first query returns one side of each pair and the second returns the other,
		/// and Distinct merges them. For example, siblings "Report" and "Report Old" are both
		/// returned. Top-level rows never pair up, because NULL = NULL is not true.
		/// </summary>
		public List<long> GetDoubles()
		{
			using var context = GetConnection();
			var p = new DynamicParameters();

			var sql = @"select distinct dd.""Id""  from ""DocumentDirectories"" d  INNER JOIN ""DocumentDirectories"" dd ON dd.""ParentId"" = d.""ParentId"" and (d.""Name""=dd.""Name"" OR d.""Name""=dd.""Name"" || ' Old') and dd.""Id""<>d.""Id""";
			var f = context.Query<long>(sql, p).ToList();

			f.AddRange(context.Query<long>(@"select distinct d.""Id""  from ""DocumentDirectories"" d  INNER JOIN ""DocumentDirectories"" dd ON dd.""ParentId"" = d.""ParentId"" and (d.""Name""=dd.""Name"" OR d.""Name""=dd.""Name"" || ' Old') and dd.""Id""<>d.""Id""", p).ToList());

			return f.Distinct().ToList();
		}

		/// <summary>
		/// Tries the name, then "name(0)", "name(1)" and so on, checking each against the parent
		/// through IsExists. If "A" and "A(0)" exist, the result is "A(1)". After 200 attempts the
		/// last candidate is returned without a further check.
		/// </summary>
		public string GetCopyName(long parentId, string name)
		{
			int i = 0;
			var copyName = name;
			while (IsExists(parentId, name) && i < 200)
			{
				name = $"{copyName}({i})";
				i++;
			}

			return name;
		}

		/// <summary>
		/// Returns directories the user owns that carry rights or a share, leaving out those placed
		/// directly in, or anywhere below, a Trash or GlobalTrash directory.
		/// </summary>
		public List<long> GetSharedByMe(User user)
		{
			if (user == null)
			{
				return new List<long>(0);
			}

			using var context = GetConnection();
			var p = new DynamicParameters();

			var sql =
				"SELECT entity.\"Id\" FROM public.\"DocumentDirectories\" entity " +
				"WHERE entity.\"OwnerId\"=:userId AND (entity.\"HasRights\"=true OR entity.\"HasShare\"=true) " +
				"AND NOT EXISTS (" +
				"SELECT 1 FROM public.\"DocumentDirectories\" trash " +
				"WHERE trash.\"Type\" IN (:trashType, :globalTrashType) AND (trash.\"Id\" = entity.\"ParentId\" OR " +
				"EXISTS (SELECT 1 FROM public.\"DirectoryHierarchies\" hierarchy " +
				"WHERE hierarchy.\"DirectoryId\" = entity.\"Id\" AND hierarchy.\"ParentId\" = trash.\"Id\")))";

			p.Add("@userId", user.Id);
			p.Add("@type", (int)EntityTypes.Folder);
			p.Add("@trashType", (int)DirectoryType.Trash);
			p.Add("@globalTrashType", (int)DirectoryType.GlobalTrash);
			return context.Query<long>(sql, p).ToList();
		}

		/// <summary>
		/// When a user is supplied, OwnerId is overwritten with the user's Id before the shared
		/// query builder runs; Search skips this step.
		/// </summary>
		public List<DocumentDirectory> GetDirectories(GetDocumentDirectory request)
		{
			ArgumentNullException.ThrowIfNull(request);
			if (request.User != null)
			{
				request.OwnerId = request.User.Id;
			}

			return GetLocal(request);
		}

		/// <summary>
		/// Builds and runs one listing query from the request. Extra columns and joins go into the
		/// template, conditions are ANDed together, and alternatives about location or rights are
		/// first ORed inside their own group. All values share the parameter object p, so a name
		/// added twice keeps the later value.
		/// </summary>
		private List<DocumentDirectory> GetLocal(GetDocumentDirectory request)
		{
			ArgumentNullException.ThrowIfNull(request);
			// LIMIT is used only when Size is set, and Offset without Size is ignored; Size 20
			// with Offset 40 gives " LIMIT(20) OFFSET 40".
			var offset = string.Empty;
			if (request.Size != null)
			{
				if (request.Offset != null)
				{
					offset = $" LIMIT({request.Size}) OFFSET {request.Offset}";
				}
				else
				{
					offset = $" LIMIT({request.Size})";
				}
			}

			var p = new DynamicParameters();
			string join = string.Empty;
			var fields = new List<string>(2);
			// The favourite flag uses a LEFT JOIN, so rows without a favourite are still returned
			// with the flag false.
			if (request.OwnerId != null)
			{
				p.Add(":OwnerId", request.OwnerId);
				join += $" LEFT JOIN public.\"UserFavorites\" uf ON  "
				        + "uf.\"EntityId\" = entity.\"Id\" AND uf.\"UserId\" = :OwnerId  "
				        + $"AND uf.\"Type\" = {(int)EntityTypes.Folder} ";
				fields.Add(",uf.\"EntityId\" IS NOT NULL as IsFavorite");

				// The uhe join is added whenever hidden rows must be filtered out, because the
				// condition "uhe.\"EntityId\" Is NULL" added later refers to this alias.
				if (request.LoadHiddenFlag || !request.IncludeHidden)
				{
					join += $" LEFT JOIN public.\"UserHiddenEntities\" uhe ON  "
					        + "uhe.\"UserId\" = :OwnerId  "
					        + $"AND uhe.\"EntityId\" = entity.\"Id\" AND uhe.\"EntityType\" = {(int)EntityTypes.Folder} ";
					fields.Add(",uhe.\"EntityId\" IS NOT NULL as IsHiddenByUser");
				}

				// The uae join is needed for the excluded flag and for the shared-to-me and
				// ShareAllowed conditions that test uae."EntityId".
				if (request.LoadExcludedFlag || request.SharedToMe)
				{
					join += $" LEFT JOIN public.\"UserAccessExcludes\" uae ON  "
					        + "uae.\"UserId\" = :OwnerId "
					        + $"AND uae.\"EntityId\" = entity.\"Id\" AND uae.\"EntityType\" = {(int)EntityTypes.Folder} ";
					fields.Add(",uae.\"EntityId\" IS NOT NULL as IsExcludedByUser");
				}
			}

			var sort = string.Empty;
			if (request.SortByCreationDate)
			{
				sort = "entity.\"Date\" , entity.\"Id\" ";
			}
			else
			{
				// The "+ 0" makes the sort key an expression, so PostgreSQL cannot satisfy this
				// ORDER BY by walking the Id index.
				sort = request.UseSearchFilters && !request.Ids.FastAny() ? "entity.\"Id\" + 0 DESC" : "entity.\"Id\" DESC";
			}

			// Search mode without explicit Ids selects from the candidate set.
			// BuildSearchCandidates reads request.User directly, so this path needs a non-null
			// User.
			var selectPrefix = request.UseSearchFilters && !request.Ids.FastAny()
				? string.Format(CultureInfo.InvariantCulture, SearchSelect, string.Join(string.Empty, fields), BuildSearchCandidates(request, p))
				: string.Format(CultureInfo.InvariantCulture, Select, string.Join(string.Empty, fields));
			// {0} later receives the join text and {1} receives the WHERE clause.
			var sql = selectPrefix + "{0} {1} ORDER BY "
			          + sort
			          + offset + ";";

			var condition = new List<string>();
			if (request.ParentId.HasValue)
			{
				condition.Add("entity.\"ParentId\"=:ParentId");
				p.Add(":ParentId", request.ParentId);
			}

			// Case-insensitive substring match; the text is wrapped in % on both sides.
			if (!string.IsNullOrEmpty(request.Like))
			{
				p.Add(":like", "%" + request.Like + "%");
				condition.Add("(entity.\"Name\" ILike :like)");
			}

			if (!string.IsNullOrEmpty(request.Name))
			{
				condition.Add("entity.\"Name\"=:name");
				p.Add(":Name", request.Name);
			}

			if (request.UseSearchFilters)
			{
				AddSearchFilterConditions(request, p, condition);
			}

			// Ambient hidden categories remove a directory that is linked to one of them itself or
			// through any ancestor listed in DirectoryHierarchies.
			var hiddenCategoryIds = ProhibitingPolicyVisibilityScope.HiddenCategoryIds;
			if (hiddenCategoryIds.Count > 0)
			{
				p.Add(":hiddenCategoryIds", hiddenCategoryIds.ToList());
				p.Add(":hiddenDirectoryEntityType", (int)EntityTypes.Folder);
				condition.Add(@"NOT EXISTS (SELECT 1 FROM public.""CategoryEntityLinks"" hcel WHERE hcel.""CategoryId"" = ANY(:hiddenCategoryIds) AND hcel.""EntityType"" = :hiddenDirectoryEntityType AND (hcel.""EntityId"" = entity.""Id"" OR hcel.""EntityId"" IN (SELECT dh.""ParentId"" FROM public.""DirectoryHierarchies"" dh WHERE dh.""DirectoryId"" = entity.""Id"")))");
			}

			// Alternatives collected here are ORed into one group at the end, so any one of them
			// is enough to let a row through.
			var listOrRights = new List<string>();
			if (request.UseSearchFilters)
			{
				AddSearchScopeCondition(request, p, listOrRights);
			}
			else if (!request.IsRecursive)
			{
				if (request.Ids.FastAny())
				{
					var ids = string.Join(",", request.Ids);
					if (request.OnlyChildren)
					{
						listOrRights.Add("entity.\"ParentId\" IN (" + ids + ")");
					}
					else
					{
						if (request.OnlyIds)
						{
							listOrRights.Add("(entity.\"Id\" IN (" + ids + "))");
						}
						else
						{
							listOrRights.Add($@"(entity.""Id"" IN ({ids}) OR entity.""ParentId"" IN ({ids}))");
						}
					}
				}
				else if (!request.SharedToMe && !request.SharedByMe)
				{
					listOrRights.Add(@"entity.""ParentId"" IS NULL");
				}
			}

			if (request.User != null)
			{
				// Re-adding :OwnerId replaces any earlier value, so when both are set, User.Id
				// wins over request.OwnerId.
				p.Add(":OwnerId", request.User.Id);
			}

			// The Folder type adds no type filter at all.
			if (request.Type.HasValue)
			{
				if (request.Type.Value != DirectoryType.Folder)
				{
					p.Add(":EntityTypes", (int)EntityTypes.Folder);
					p.Add(":Type", (int)request.Type.Value);
					switch (request.Type.Value)
					{
						case DirectoryType.Favorites:
						{
							if (request.User != null)
							{
								// With a user, favourites are added as an OR alternative alongside
								// the location alternatives rather than as a separate AND filter.
								listOrRights.Add(@"(entity.""Id"" IN (SELECT uf.""EntityId"" FROM public.""UserFavorites"" uf  WHERE uf.""UserId""=:OwnerId AND uf.""Type""=:EntityTypes))");
							}
							else
							{
								condition.Add(@"(entity.""Type"" & :Type = :Type)");
							}

							break;
						}
						case DirectoryType.ShareAllowed:
						{
							// Relies on the uae join, which exists only when OwnerId is set and
							// either excluded flags or shared-to-me were requested. Excluded
							// directories drop out, except explicit Ids when OnlyChildren is off.
							if (request.OwnerId.HasValue)
							{
								condition.Add(request.Ids.FastAny() && !request.OnlyChildren
									? $@"(uae.""EntityId"" IS NULL OR entity.""Id"" IN ({string.Join(",", request.Ids)}))"
									: @"uae.""EntityId"" IS NULL");
							}

							break;
						}
						default:
						{
							// Bitwise test: every bit of the requested type must be set on the
							// row, so type 6 matches a stored 7 but not a stored 4.
							condition.Add(@"(entity.""Type"" & :Type = :Type)");
							break;
						}
					}
				}
			}

			if (listOrRights.FastAny())
			{
				condition.Add("(" + string.Join(" OR ", listOrRights) + ")");
			}

			// Rows owned by an organisation use the negated customer id as OwnerId; customer 17
			// owns rows with OwnerId -17.
			p.Add(":publicType", (int)DirectoryType.Public);
			if (request.User != null)
			{
				p.Add(":OwnerCustomerId", -request.User.CustomerId);
			}

			// Deleted rows are left out unless IsDelete asks for them.
			if (!request.IsDelete)
			{
				condition.Add(@"entity.""IsDeleted""=false");
			}

			if (request.ExcludedDirectoryTypes is { Length: > 0 })
			{
				p.Add(":excludedDirectoryTypes", request.ExcludedDirectoryTypes.Select(x => (int)x).ToArray());
				// Removes directories that are of an excluded type themselves, or that have such a
				// directory among their ancestors in DirectoryHierarchies.
				condition.Add(@"NOT EXISTS (
	SELECT 1
	FROM public.""DocumentDirectories"" excluded_root
	WHERE excluded_root.""Type"" = ANY(:excludedDirectoryTypes)
		AND (excluded_root.""Id"" = entity.""Id"" OR EXISTS (
			SELECT 1
			FROM public.""DirectoryHierarchies"" hierarchy
			WHERE hierarchy.""DirectoryId"" = entity.""Id""
				AND hierarchy.""ParentId"" = excluded_root.""Id"")))");
			}

			if (request.ExcludedDirectoryRootIds is { Length: > 0 })
			{
				// Binds :excludedDirectoryRootIds for the condition returned by SqlHelper;
				// duplicate ids are removed first.
				p.Add(":excludedDirectoryRootIds", request.ExcludedDirectoryRootIds.Distinct().ToArray());
				condition.Add(SqlHelper.GetNotInExcludedDirectoryTreeCondition("entity.\"Id\""));
			}

			// In search mode, an admin scope covering all customers skips access checks entirely,
			// and no owner fallback is added either.
			var adminCanReadAll = request.UseSearchFilters && request.AdminScope is { AllCustomers: true };
			var conditionAccessRights = adminCanReadAll ? string.Empty : SqlHelper.GetConditionAccessRights(request, EntityTypes.Folder, "entity.\"Id\"");
			if (!string.IsNullOrEmpty(conditionAccessRights))
			{
				var otherCondition = new List<string>(3);
				if (request.User != null)
				{
					// Replaces the whole statement with a CTE over granted folders, discarding the
					// template chosen above while keeping sort, offset, join and WHERE. Example:
					// roles grant folder A and its child B, so only A comes back; if the user also
					// holds a direct right on B, B comes back as well.
					if (request.SharedToMe)
					{
						// When hidden flags are not wanted, IsHiddenByUser is the constant false.
						var hiddenCond = request.LoadHiddenFlag || request.IncludeHidden
							? @"EXISTS (SELECT 1 FROM public.""UserHiddenEntities"" uhe
							           WHERE uhe.""UserId"" = :OwnerId
							             AND uhe.""EntityType"" = 3
							             AND uhe.""EntityId"" = entity.""Id"")"
							: "false";

						// Role ids are placed straight into IN(); a user with no role gets
						// IN(NULL), which matches no row ("IN()" is refused by PostgreSQL).
						var roles = string.Join(",", request.User.Roles.Select(x => x.Id));
						p.Add(":entityType", (int)EntityTypes.Folder);

						var directoriesSql =
							"WITH ua AS (                        -- права пользователя\n" +
							"    SELECT DISTINCT \"EntityId\"\n" +
							"    FROM public.\"UserAccessRights\"\n" +
							"    WHERE \"UserId\" = :OwnerId\n" +
							"      AND \"EntityType\" = :entityType\n" +
							"      AND \"Type\" >= -4096\n" +
							"),\n" +
							"ra AS (                             -- права ролей пользователя\n" +
							"    SELECT DISTINCT \"EntityId\"\n" +
							"    FROM public.\"RoleAccessRights\"\n" +
							$"    WHERE \"RoleId\" IN({(roles.Length > 0 ? roles : "NULL")})\n" +
							"      AND \"EntityType\" = :entityType\n" +
							"      AND \"Type\" >= -4096\n" +
							"),\n" +
							"dirs AS (\n" +
							"    -- 1) папки с прямыми правами пользователя\n" +
							"    SELECT e.*\n" +
							"    FROM public.\"DocumentDirectories\" e\n" +
							"    JOIN ua  ON ua.\"EntityId\" = e.\"Id\"\n" +
							"    WHERE e.\"IsDeleted\" = false\n" +
							"\n" +
							"    UNION ALL\n" +
							"\n" +
							"    -- 2) папки с правами роли, у родителя которых нет прав (ни через роль, ни напрямую)\n" +
							"    SELECT e.*\n" +
							"    FROM public.\"DocumentDirectories\" e\n" +
							"    JOIN ra  ON ra.\"EntityId\" = e.\"Id\"\n" +
							"    WHERE e.\"IsDeleted\" = false\n" +
							"      AND NOT EXISTS (SELECT 1 FROM ua p WHERE p.\"EntityId\" = e.\"Id\")        -- уже есть в ветке 1\n" +
							"      AND NOT EXISTS (SELECT 1 FROM ra p WHERE p.\"EntityId\" = e.\"ParentId\")\n" +
							"      AND NOT EXISTS (SELECT 1 FROM ua p WHERE p.\"EntityId\" = e.\"ParentId\")\n" +
							")";
						sql = directoriesSql +
						      $"SELECT {SelectFields}," +
						      "EXISTS (SELECT 1 FROM public.\"UserFavorites\" uf\n" +
						      "               WHERE uf.\"UserId\" = :OwnerId AND uf.\"Type\" = 3 AND uf.\"EntityId\" = entity.\"Id\")              AS IsFavorite,\n" +
						      "\t\t\t\t\t\t       " + hiddenCond + " AS IsHiddenByUser,\n" +
						      "       EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" uae\n" +
						      "               WHERE uae.\"UserId\" = :OwnerId AND uae.\"EntityType\" = 3 AND uae.\"EntityId\" = entity.\"Id\")     AS IsExcludedByUser" +
						      @" FROM dirs AS entity
					{0} {1} ORDER BY " +
						      sort +
						      offset + ";";

						// Uses the uhe alias from the join added at the top, which exists whenever
						// IncludeHidden is false.
						if (!request.IncludeHidden)
						{
							condition.Add("uhe.\"EntityId\" Is NULL");
						}

						// Always removes folders the user excluded; this relies on the uae join,
						// which needs OwnerId set.
						condition.Add("uae.\"EntityId\" IS NULL");
					}
					else if (request.SharedByMe)
					{
						// Keeps owned, shared directories whose parent is not also owned and
						// shared, so only the top of each shared branch is listed: with A shared
						// and its child B shared, only A appears.
						condition.Add(@"entity.""OwnerId""=:OwnerId AND (entity.""HasRights""=true OR entity.""HasShare""=True) " +
						              @" AND NOT " +
						              @" EXISTS(SELECT d1.""Id"" FROM public.""DocumentDirectories"" d1 " +
						              @" WHERE d1.""Id"" = entity.""ParentId"" AND d1.""OwnerId""=:OwnerId AND (d1.""HasRights""=true OR d1.""HasShare""=True))");
					}
					else
					{
						// For ordinary listings, a row is visible if it is public, owned by the
						// user or by the user's organisation, under a readable root, or in an
						// admin customer. These are ORed with the rights clause below.
						otherCondition.Add("(entity.\"Type\"=:publicType OR entity.\"OwnerId\"=:OwnerId OR entity.\"OwnerId\"=:OwnerCustomerId)");
						AddReadableRootsCondition(request, p, otherCondition);
						AddAdminCustomersCondition(request, p, otherCondition);
					}
				}

				if (!request.SharedToMe && !request.SharedByMe)
				{
					if (request.HasNotRights.HasValue)
					{
						// HasNotRights true adds "no rights entries" as one more way to pass;
						// false or unset adds nothing.
						if (request.HasNotRights.Value)
						{
							otherCondition.Add("(entity.\"HasRights\"=false)");
						}
					}

					// In search mode, even a directory with valid rights is hidden when the user
					// has excluded it.
					var excludeOverrideClause = request.UseSearchFilters && (request.OwnerId.HasValue || request.User != null)
						? " AND NOT EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" excluded_by_user WHERE excluded_by_user.\"EntityId\" = entity.\"Id\" AND excluded_by_user.\"UserId\" = :OwnerId "
						  + $"AND excluded_by_user.\"EntityType\" = {(int)EntityTypes.Folder})"
						: string.Empty;
					// A rights-based match requires the HasRights flag together with the access
					// condition produced by SqlHelper.
					otherCondition.Add("(entity.\"HasRights\"=true AND " + conditionAccessRights + excludeOverrideClause + ")");
					condition.Add("(" + SqlHelper.JoinWhere(otherCondition, " OR ") + ")");
				}
			}
			else if (!adminCanReadAll && request.User != null)
			{
				// With no access condition to apply, a user sees only rows owned by them or by
				// their organisation.
				condition.Add(@"(entity.""OwnerId""=:OwnerId OR entity.""OwnerId""=:OwnerCustomerId)");
			}

			// All conditions are ANDed, and the join text and WHERE clause fill slots {0} and {1}
			// of whichever template was chosen.
			var p1 = SqlHelper.GetWhere(condition, " AND ");
			var sql1 = string.Format(CultureInfo.InvariantCulture, sql, join, p1);
			using var context = GetConnection();
			return context.Query<DocumentDirectory>(sql1, p).ToList();
		}

		/// <summary>
		/// Collects candidate Ids from up to five sources: own and organisation rows in the user's
		/// customer, user rights, role rights, descendants of readable roots, and rows of admin
		/// customers. UNION removes duplicates. It dereferences request.User on its first line.
		/// </summary>
		private static string BuildSearchCandidates(GetDocumentDirectory request, DynamicParameters p)
		{
			var user = request.User;
			p.Add(":candidateCustomerId", user.CustomerId);
			p.Add(":candidateOwnerIds", new[] { user.Id, -user.CustomerId });
			p.Add(":candidateEntityType", (int)EntityTypes.Folder);
			// Rights rows must have a Type strictly greater than this bound to count as
			// candidates.
			p.Add(":candidateDenyType", -4096);

			var selects = new List<string>(5)
			{
				"SELECT own.\"Id\" FROM public.\"DocumentDirectories\" own " +
				"WHERE own.\"CustomerId\" = :candidateCustomerId AND own.\"OwnerId\" = ANY(:candidateOwnerIds)"
			};
			if (user != null)
			{
				p.Add(":UserId", user.Id);
				selects.Add("SELECT uar.\"EntityId\" FROM public.\"UserAccessRights\" uar " +
				            "WHERE uar.\"UserId\" = :UserId AND uar.\"EntityType\" = :candidateEntityType AND uar.\"Type\" > :candidateDenyType");
			}

			if (user?.Roles?.Count > 0)
			{
				p.Add(":candidateRoleIds", user.Roles.Select(x => x.Id).ToArray());
				selects.Add("SELECT rar.\"EntityId\" FROM public.\"RoleAccessRights\" rar " +
				            "WHERE rar.\"RoleId\" = ANY(:candidateRoleIds) AND rar.\"EntityType\" = :candidateEntityType AND rar.\"Type\" > :candidateDenyType");
			}

			if (request.ReadableRootIds is { Length: > 0 })
			{
				p.Add(":readableRootIds", request.ReadableRootIds);
				selects.Add("SELECT readable.\"DirectoryId\" FROM public.\"DirectoryHierarchies\" readable WHERE readable.\"ParentId\" = ANY(:readableRootIds)");
			}

			if (request.AdminScope?.CustomerIds?.Count > 0)
			{
				p.Add(":adminCustomerIds", request.AdminScope?.CustomerIds);
				selects.Add("SELECT admin.\"Id\" FROM public.\"DocumentDirectories\" admin WHERE admin.\"CustomerId\" = ANY(:adminCustomerIds)");
			}

			// PostgreSQL does not pull a subquery with OFFSET 0 up into the outer query, so the
			// candidate set is computed on its own before the join.
			return string.Join(" UNION ", selects) + " OFFSET 0";
		}

		/// <summary>
		/// Search-only alternative that admits every directory of the admin's listed customers; it
		/// adds nothing when no customer ids are given.
		/// </summary>
		private static void AddAdminCustomersCondition(GetDocumentDirectory request, DynamicParameters p, List<string> listOrRights)
		{
			var customerIds = request.AdminScope?.CustomerIds;
			if (!request.UseSearchFilters || customerIds?.Count is not > 0)
			{
				return;
			}

			p.Add(":adminCustomerIds", customerIds.Distinct().ToArray());
			listOrRights.Add(@"entity.""CustomerId"" = ANY(:adminCustomerIds)");
		}

		/// <summary>
		/// Search-only alternative that admits directories having any readable root as an ancestor
		/// in DirectoryHierarchies.
		/// </summary>
		private static void AddReadableRootsCondition(GetDocumentDirectory request, DynamicParameters p, List<string> listOrRights)
		{
			if (!request.UseSearchFilters || request.ReadableRootIds?.Length is not > 0)
			{
				return;
			}

			p.Add(":readableRootIds", request.ReadableRootIds.Distinct().ToArray());
			listOrRights.Add(
				@"EXISTS (SELECT 1 FROM public.""DirectoryHierarchies"" readable_root WHERE readable_root.""DirectoryId"" = entity.""Id"" " +
				"AND readable_root.\"ParentId\" = ANY(:readableRootIds))");
		}

		/// <summary>
		/// Restricts a search to children of the scope parents or to the listed scope directories;
		/// these two are ORed, and with neither given there is no location limit.
		/// </summary>
		private static void AddSearchScopeCondition(GetDocumentDirectory request, DynamicParameters p, List<string> conditionOr)
		{
			var scopeConditions = new List<string>(2);
			if (request.ScopeParentIds?.Count > 0)
			{
				p.Add(":scopeParentIds", request.ScopeParentIds.Distinct().ToList());
				scopeConditions.Add(@"entity.""ParentId"" = ANY(:scopeParentIds)");
			}

			if (request.ScopeDirectoryIds?.Count > 0)
			{
				p.Add(":scopeDirectoryIds", request.ScopeDirectoryIds.Distinct().ToList());
				scopeConditions.Add(@"entity.""Id"" = ANY(:scopeDirectoryIds)");
			}

			if (scopeConditions.FastAny())
			{
				conditionOr.Add($"({SqlHelper.JoinWhere(scopeConditions, " OR ")})");
			}
		}

		/// <summary>
		/// Adds the AND filters of a search. Top-level rows are always excluded, and each date
		/// range is half-open, so From is inclusive and To is exclusive.
		/// </summary>
		private static void AddSearchFilterConditions(GetDocumentDirectory request, DynamicParameters p, List<string> condition)
		{
			condition.Add("entity.\"ParentId\" IS NOT NULL");

			if (!string.IsNullOrEmpty(request.NamePattern))
			{
				// The pattern is used exactly as given, with backslash as the escape character, so
				// the caller supplies its own % and _ wildcards.
				p.Add(":namePattern", request.NamePattern);
				condition.Add("entity.\"Name\" ILIKE :namePattern ESCAPE '\\'");
			}

			if (request.CreatedFrom.HasValue)
			{
				p.Add(":createdFrom", request.CreatedFrom.Value);
				condition.Add("entity.\"Date\" >= :createdFrom");
			}

			if (request.CreatedTo.HasValue)
			{
				p.Add(":createdTo", request.CreatedTo.Value);
				condition.Add("entity.\"Date\" < :createdTo");
			}

			if (request.ModifiedFrom.HasValue)
			{
				p.Add(":modifiedFrom", request.ModifiedFrom.Value);
				condition.Add("entity.\"Timestamp\" >= :modifiedFrom");
			}

			if (request.ModifiedTo.HasValue)
			{
				p.Add(":modifiedTo", request.ModifiedTo.Value);
				condition.Add("entity.\"Timestamp\" < :modifiedTo");
			}

			if (request.OwnerIds?.Count > 0)
			{
				p.Add(":searchOwnerIds", request.OwnerIds.Distinct().ToList());
				condition.Add("entity.\"OwnerId\" = ANY(:searchOwnerIds)");
			}

			if (request.ExcludedOwnerIds?.Count > 0)
			{
				p.Add(":excludedSearchOwnerIds", request.ExcludedOwnerIds.Distinct().ToList());
				condition.Add("entity.\"OwnerId\" <> ALL(:excludedSearchOwnerIds)");
			}

			AddSearchCategoriesCondition(request, p, condition);
			var hasAccessGiven = request.AccessGivenToUserIds?.Count > 0;
			var hasAccessGrantedBy = request.AccessGrantedByUserIds?.Count > 0;
			if (!hasAccessGiven && !hasAccessGrantedBy)
			{
				return;
			}

			p.Add(":directoryEntityType", (int)EntityTypes.Folder);
			p.Add(":denyAccessType", -4096);
			// Rights count only when their Type lies above the deny bound and at or below 512; for
			// example, -4096 fails and 512 passes.
			p.Add(":maxAccessRight", 512);
			if (hasAccessGiven)
			{
				p.Add(":accessGivenToUserIds", request.AccessGivenToUserIds.Distinct().ToList());
				condition.Add(
					"EXISTS (SELECT 1 FROM public.\"UserAccessRights\" AS accessTo WHERE accessTo.\"EntityId\" = entity.\"Id\" " +
					"AND accessTo.\"EntityType\" = :directoryEntityType AND accessTo.\"Type\" > :denyAccessType AND accessTo.\"Type\" <= :maxAccessRight " +
					"AND accessTo.\"UserId\" = ANY(:accessGivenToUserIds))");
			}

			// When both access lists are given, both EXISTS tests must hold for the same
			// directory, though possibly through different rights rows.
			if (hasAccessGrantedBy)
			{
				p.Add(":accessGrantedByUserIds", request.AccessGrantedByUserIds.Distinct().ToList());
				condition.Add(
					"EXISTS (SELECT 1 FROM public.\"UserAccessRights\" AS accessBy WHERE accessBy.\"EntityId\" = entity.\"Id\" " +
					"AND accessBy.\"EntityType\" = :directoryEntityType AND accessBy.\"Type\" > :denyAccessType AND accessBy.\"Type\" <= :maxAccessRight " +
					"AND accessBy.\"OwnerId\" = ANY(:accessGrantedByUserIds))");
			}
		}

		/// <summary>
		/// A directory matches only if it carries every requested category, on itself or inherited
		/// from an ancestor. Requesting {5, 9} for a directory linked to 5 whose parent is linked
		/// to 9 counts 2 distinct matches, which equals 2, so it passes. Type-2 categories count
		/// only for their owner, and a null user is bound as 0.
		/// </summary>
		private static void AddSearchCategoriesCondition(GetDocumentDirectory request, DynamicParameters p, List<string> condition)
		{
			if (!request.CategoryIds.FastAny())
			{
				return;
			}

			// Duplicates are removed first so that :categoryCount equals the number of distinct
			// categories the count is compared with.
			var categoryIds = request.CategoryIds.Distinct().ToList();
			p.Add(":categoryIds", categoryIds);
			p.Add(":categoryCount", categoryIds.Count);
			p.Add(":categoryUserId", request.User?.Id ?? 0);
			p.Add(":categoryDirectoryEntityType", (int)EntityTypes.Folder);
			condition.Add(
				"(SELECT COUNT(DISTINCT cel.\"CategoryId\") FROM public.\"CategoryEntityLinks\" cel " +
				"JOIN public.\"Category\" c ON c.\"Id\" = cel.\"CategoryId\" " +
				"WHERE cel.\"CategoryId\" = ANY(:categoryIds) AND cel.\"EntityType\" = :categoryDirectoryEntityType " +
				"AND (cel.\"EntityId\" = entity.\"Id\" OR cel.\"EntityId\" IN " +
				"(SELECT dh.\"ParentId\" FROM public.\"DirectoryHierarchies\" dh WHERE dh.\"DirectoryId\" = entity.\"Id\")) " +
				"AND (c.\"Type\" IN (0, 1) OR (c.\"Type\" = 2 AND c.\"OwnerId\" = :categoryUserId))) = :categoryCount");
		}

		public void UpdateTimestamp(long id)
		{
			const string sql =
				@"UPDATE public.""DocumentDirectories"" SET ""Timestamp""=timezone('utc', now()) WHERE ""Id""=:id ";

			using var context = GetConnection();
			context.Execute(sql, new { id });
		}

		/// <summary>
		/// For each directory, returns the earliest Timestamp among its documents and its
		/// non-deleted child directories. A directory with neither is absent from the result, and
		/// an empty input returns an empty list without a query.
		/// </summary>
		public List<DirectoryOldestItem> GetOldestItemDates(ICollection<long> directoryIds)
		{
			if (directoryIds == null || directoryIds.Count == 0)
			{
				return new List<DirectoryOldestItem>(0);
			}

			using var context = GetConnection();
			const string sql =
				"SELECT i.\"DirectoryId\", MIN(i.\"Timestamp\") AS \"OldestItemAt\" " +
				"FROM (" +
				"SELECT doc.\"DirectoryId\", doc.\"Timestamp\" FROM public.\"Documents\" AS doc WHERE doc.\"DirectoryId\" = ANY(:ids) " +
				"UNION ALL " +
				"SELECT dir.\"ParentId\" AS \"DirectoryId\", dir.\"Timestamp\" FROM public.\"DocumentDirectories\" AS dir " +
				"WHERE dir.\"ParentId\" = ANY(:ids) AND COALESCE(dir.\"IsDeleted\", false) = false" +
				") AS i " +
				"GROUP BY i.\"DirectoryId\";";
			return context.Query<DirectoryOldestItem>(sql, new { ids = directoryIds.ToArray() }).ToList();
		}

		/// <summary>
		/// Returns direct, non-deleted children whose Timestamp is at or before expirationDate; a
		/// child stamped exactly at the cutoff is included.
		/// </summary>
		public List<long> GetExpiredChildIds(long parentId, DateTime expirationDate)
		{
			using var context = GetConnection();

			const string sql =
				@"SELECT dir.""Id"" FROM public.""DocumentDirectories"" AS dir " +
				@"WHERE dir.""ParentId"" = :parentId AND COALESCE(dir.""IsDeleted"", false) = false AND dir.""Timestamp"" <= :expirationDate;";
			return context.Query<long>(sql, new
			{
				parentId,
				expirationDate = DateTime.SpecifyKind(expirationDate, DateTimeKind.Unspecified)
			}).ToList();
		}

		/// <summary>
		/// Returns every directory of exactly this type, deleted ones included.
		/// </summary>
		public List<DocumentDirectory> Get(DirectoryType directoryType)
		{
			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) + " {0}";
			var condition = new List<string>();
			using var context = GetConnection();
			var p = new DynamicParameters();

			p.Add(":directoryType", (int)directoryType);

			condition.Add("entity.\"Type\"= :directoryType");
			var where = SqlHelper.GetWhere(condition);
			var sql2 = string.Format(CultureInfo.InvariantCulture, sql, where);

			return context.Query<DocumentDirectory>(sql2, p).ToList();
		}

		/// <summary>
		/// Looks up the organisation's directory of a type, using the negated customer id as owner;
		/// returns null if none exists, and an arbitrary one if several do.
		/// </summary>
		public DocumentDirectory GetOrganizationDirectory(long customerId, DirectoryType directoryType)
		{
			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) + " {0}";
			using var context = GetConnection();
			var p = new DynamicParameters();

			p.Add(":directoryType", (int)directoryType);
			p.Add(":ownerId", -customerId);
			var condition = new List<string>
			{
				"entity.\"Type\" = :directoryType",
				"entity.\"OwnerId\" = :ownerId"
			};
			var where = SqlHelper.GetWhere(condition);
			var sql2 = string.Format(CultureInfo.InvariantCulture, sql, where);

			return context.QueryFirstOrDefault<DocumentDirectory>(sql2, p);
		}

		/// <summary>
		/// Same lookup for a user-owned directory; the user Id is used as the owner unchanged.
		/// </summary>
		public DocumentDirectory GetUserDirectory(long userId, DirectoryType directoryType)
		{
			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) + " {0}";
			using var context = GetConnection();
			var p = new DynamicParameters();

			p.Add(":directoryType", (int)directoryType);
			p.Add(":ownerId", userId);
			var condition = new List<string>
			{
				"entity.\"Type\" = :directoryType",
				"entity.\"OwnerId\" = :ownerId"
			};
			var where = SqlHelper.GetWhere(condition);
			var sql2 = string.Format(CultureInfo.InvariantCulture, sql, where);

			return context.QueryFirstOrDefault<DocumentDirectory>(sql2, p);
		}

		/// <summary>
		/// OwnerId &gt; 0 keeps only user-owned rows and excludes the organisation's own rows.
		/// </summary>
		public List<DocumentDirectory> GetUserDirectoriesByCustomer(long customerId, DirectoryType directoryType)
		{
			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) + " {0}";
			using var context = GetConnection();
			var p = new DynamicParameters();

			p.Add(":directoryType", (int)directoryType);
			p.Add(":customerId", (int)customerId);
			var condition = new List<string>
			{
				"entity.\"Type\" = :directoryType",
				"entity.\"CustomerId\" = :customerId",
				"entity.\"OwnerId\" > 0"
			};
			var where = SqlHelper.GetWhere(condition);
			string sql2 = string.Format(CultureInfo.InvariantCulture, sql, where);
			return context.Query<DocumentDirectory>(sql2, p).ToList();
		}

		/// <summary>
		/// Returns every organisation-owned directory of the customer at any depth; Copy uses it to
		/// see which shared types already exist.
		/// </summary>
		private List<DocumentDirectory> GetRootsForCustomer(int customerId)
		{
			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) + " {0}";
			var condition = new List<string>();
			using var context = GetConnection();
			var p = new DynamicParameters();

			condition.Add($"entity.\"CustomerId\"={customerId}");
			condition.Add($"entity.\"OwnerId\" ={-customerId}");
			var where = SqlHelper.GetWhere(condition);
			var sql2 = string.Format(CultureInfo.InvariantCulture, sql, where);

			return context.Query<DocumentDirectory>(sql2, p).ToList();
		}

		/// <summary>
		/// An empty or null list returns an empty list; a single id also gets LIMIT 1.
		/// </summary>
		public List<DocumentDirectory> GetByIds(List<long> ids)
		{
			if (ids == null || !ids.FastAny())
			{
				return new List<DocumentDirectory>(0);
			}

			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) + " {0}";
			var condition = new List<string>();
			var p = new DynamicParameters();
			var limit = string.Empty;
			if (ids.Count == 1)
			{
				condition.Add($"entity.\"Id\"={ids.FirstOrDefault()}");
				limit = " LIMIT 1";
			}
			else
			{
				condition.Add("entity.\"Id\" IN (" + string.Join(",", ids) + ")");
			}

			var where = SqlHelper.GetWhere(condition);
			var sql2 = string.Format(CultureInfo.InvariantCulture, sql, where) + limit;
			using var context = GetConnection();
			return context.Query<DocumentDirectory>(sql2, p).ToList();
		}

		/// <summary>
		/// Checks by hash alone, so a match may belong to any owner and may be a deleted row.
		/// </summary>
		public bool IsExists(long parentId, string name)
		{
			var hash = GetHash(name, parentId);

			using var context = GetConnection();
			var p1 = new DynamicParameters();
			p1.Add(":hash", hash);

			long? id = context
				.Query<long?>(
					"SELECT \"Id\" FROM public.\"DocumentDirectories\" AS entity   WHERE entity.\"Hash\"=:hash LIMIT 1",
					p1)
				.FirstOrDefault();
			return id != null;
		}

		/// <summary>
		/// With a null parent, the hash covers the name alone. The ownerId condition is added only
		/// when an owner is given, though the parameter is always bound.
		/// </summary>
		public DocumentDirectory GetExists(long? parentId, string name, long? ownerId)
		{
			var condition = new List<string>();

			condition.Add("entity.\"Hash\"=:hash");

			if (ownerId != null)
			{
				condition.Add("entity.\"OwnerId\"=:ownerId");
			}

			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) + " " + SqlHelper.GetWhere(condition) + " LIMIT 1";
			var hash = GetHash(name, parentId);

			using var context = GetConnection();
			var p1 = new DynamicParameters();
			p1.Add(":hash", hash);
			p1.Add(":ownerId", ownerId);

			return context.Query<DocumentDirectory>(sql, p1).FirstOrDefault();
		}

		/// <summary>
		/// Case-insensitive lookup among non-deleted children. An exact-case match is preferred,
		/// then the lowest Id: with "Docs" and "docs" both present, asking for "docs" returns
		/// "docs". An empty name returns null without a query.
		/// </summary>
		public DocumentDirectory GetChildByName(long parentId, string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}

			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty) +
				" WHERE entity.\"ParentId\" = :parentId AND lower(entity.\"Name\") = lower(:name) AND COALESCE(entity.\"IsDeleted\", false) = false ORDER BY (entity.\"Name\" = :name) DESC, entity.\"Id\" LIMIT 1";
			using var context = GetConnection();
			var p = new DynamicParameters();
			p.Add(":parentId", parentId);
			p.Add(":name", name);
			return context.Query<DocumentDirectory>(sql, p).FirstOrDefault();
		}

		/// <summary>
		/// Creates a user's starting directories from the patterns; everything becomes top level
		/// with Id 0 so that Save inserts it. UserRoot, Archive and GlobalTrash belong to the
		/// organisation: each is skipped if the customer already has one, and otherwise it is owned
		/// by -customerId.
		/// </summary>
		public List<DocumentDirectory> Copy(long ownerId, int customerId)
		{
			var patterns = GetPatterns();
			var rootList = GetRootsForCustomer(customerId);
			var items = new List<DocumentDirectory>(patterns.Count);
			foreach (var pattern in patterns)
			{
				pattern.CustomerId = customerId;
				// The template's Id is kept as PatternId before Id is reset to 0 below.
				pattern.PatternId = pattern.Id;
				pattern.OwnerId = ownerId;
				pattern.AuthorId = ownerId;
				switch (pattern.Type)
				{
					case DirectoryType.UserRoot:
					case DirectoryType.Archive:
					case DirectoryType.GlobalTrash:
						if (rootList.Any(x => x.Type == pattern.Type))
						{
							// continue inside the switch moves on to the next pattern, so this
							// pattern is not added.
							continue;
						}

						pattern.OwnerId = -customerId;
						break;
				}

				pattern.ParentId = null;
				pattern.SourceParentId = null;
				pattern.Id = 0;
				items.Add(pattern);
			}

			// With ParentId null, each hash is the bare name, and Save's (OwnerId, Hash) check
			// skips patterns the owner already has.
			Save(items);
			return items;
		}

		public void Delete(long id, long ownerId)
		{
			using var context = GetConnection();

			var p1 = new { id, ownerId };
			// Hard delete that never removes a row created from a pattern, meaning one with
			// PatternId set.
			const string sql = @"DELETE FROM public.""DocumentDirectories"" where ""Id""=:id and ""PatternId"" IS NULL";
			context.Execute(sql, p1);
		}

		/// <summary>
		/// Runs the query builder with the request as given; unlike GetDirectories, OwnerId is not
		/// overwritten from User.
		/// </summary>
		public List<DocumentDirectory> Search(GetDocumentDirectory request)
		{
			return GetLocal(request);
		}

		public void MarkAsRead(long id, User user, DateTime readDate)
		{
			ArgumentNullException.ThrowIfNull(user);
			using var context = GetConnection();

			var p1 = new
			{
				DirectoryId = id,
				UserId = user.Id,
				ReadDate = readDate
			};
			// Inserts a read row when the pair has none, then updates ReadDate, so a row for the
			// pair ends up holding this date either way.
			const string sql =
				@"INSERT INTO public.""DirectoryReads"" (""DirectoryId"" ,""UserId"" ,""ReadDate"") SELECT :DirectoryId ,:UserId ,:ReadDate  WHERE NOT EXISTS(SELECT ""Id"" FROM public.""DirectoryReads"" AS dr  where dr.""DirectoryId""= :DirectoryId AND dr.""UserId""=:UserId); UPDATE public.""DirectoryReads"" SET ""ReadDate""  = :ReadDate where ""DirectoryId""= :DirectoryId AND ""UserId""=:UserId;";
			context.Execute(sql, p1);
		}

		/// <summary>
		/// Sets HasRights on the listed ids in one statement; an empty list does nothing.
		/// </summary>
		public void MarkAsHasRights(List<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var sql = @"UPDATE public.""DocumentDirectories"" SET ""HasRights""=true WHERE ""Id"" IN (" +
			          string.Join(",", ids) + ") ";
			using var context = GetConnection();
			context.Execute(sql);
		}

		/// <summary>
		/// Clears HasRights on the listed ids in one statement.
		/// </summary>
		public void UnMarkAsHasRights(List<long> ids)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var sql =
				$"UPDATE public.\"DocumentDirectories\" SET \"HasRights\"=false WHERE \"Id\" IN ({string.Join(",", ids)}) ";
			using var context = GetConnection();
			context.Execute(sql);
		}

		/// <summary>
		/// Reassigns owner and, when given, parent for all listed ids; Hash and Timestamp are left
		/// unchanged.
		/// </summary>
		public void ChangeOwner(List<long> ids, long ownerId, long? parentId)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var sql = $"UPDATE public.\"DocumentDirectories\" SET \"OwnerId\"={ownerId} ";

			if (parentId.HasValue)
			{
				sql += $", \"ParentId\" = {parentId.Value} ";
			}

			sql += " WHERE \"Id\" IN (" + string.Join(",", ids) + ")";

			using var context = GetConnection();
			context.Execute(sql);
		}

		/// <summary>
		/// Exact-name match among all of a user's directories, at any depth, deleted ones included.
		/// </summary>
		public List<DocumentDirectory> Get(string name, long userId)
		{
			var sql = string.Format(CultureInfo.InvariantCulture, Select, string.Empty);

			string sql2 =
				$"{sql} WHERE entity.\"OwnerId\" = {userId} AND entity.\"Name\" =:name";
			using var context = GetConnection();
			return context.Query<DocumentDirectory>(sql2, new
			{
				name
			}).ToList();
		}

		/// <summary>
		/// Rewrites ownership, placement, customer, pattern and type from the object; the hash is
		/// recomputed only when empty.
		/// </summary>
		public void ChangeOwner(DocumentDirectory directory)
		{
			ArgumentNullException.ThrowIfNull(directory);
			using var context = GetConnection();
			string name = directory.Name;
			long? parentId = directory.ParentId;

			if (string.IsNullOrEmpty(directory.Hash))
			{
				string hash = GetHash(name, parentId);
				directory.Hash = hash;
			}

			const string sql =
				@"UPDATE public.""DocumentDirectories"" SET ""Name""=:Name, ""Hash""=:Hash, ""OwnerId""=:OwnerId, ""Description""=:Description, ""Timestamp""=now(), ""ParentId""=:ParentId, ""CustomerId""=:customerId, ""PatternId""=:patternId, ""Type""=:Type  WHERE ""Id""=:Id";

			context.Execute(sql, directory);
		}

		/// <summary>
		/// Sets Size directly, whereas RecalcSize derives it from contents.
		/// </summary>
		public void ChangeSize(long id, long size)
		{
			const string sql =
				@"UPDATE public.""DocumentDirectories"" SET ""Size"" = :size WHERE ""Id"" = :id ";
			using var context = GetConnection();

			context.Query(sql, new
			{
				id,
				size
			});
		}

		/// <summary>
		/// Sums, over the directory and all its descendants, the largest of three values for each
		/// document: its own size, its file's size, and the total of its version files. A document
		/// of 100 with a file of 120 and versions of 80 and 70 contributes 150. Deleted rows are
		/// not filtered.
		/// </summary>
		public long GetDuplicationSize(long id)
		{
			using var context = GetConnection();
			const string sql = @"
WITH RECURSIVE tree AS (
	SELECT ""Id"" FROM public.""DocumentDirectories"" WHERE ""Id"" = :id
	UNION
	SELECT child.""Id"" FROM public.""DocumentDirectories"" child
	JOIN tree parent ON child.""ParentId"" = parent.""Id""
)
SELECT COALESCE(SUM(GREATEST(COALESCE(doc.""Size"", 0), COALESCE(file.""Size"", 0), COALESCE(versions.""Size"", 0))), 0)::bigint
FROM tree
JOIN public.""Documents"" doc ON doc.""DirectoryId"" = tree.""Id""
LEFT JOIN public.""Files"" file ON file.""Id"" = doc.""FileId""
LEFT JOIN LATERAL (
	SELECT SUM(version_file.""Size"") AS ""Size""
	FROM public.""DocumentVersions"" version
	JOIN public.""Files"" version_file ON version_file.""Id"" = version.""FileId""
	WHERE version.""DocumentId"" = doc.""Id""
) versions ON true;";
			return context.ExecuteScalar<long>(sql, new { id });
		}

		/// <summary>
		/// Recalculates one level only; the returned ParentId lets a caller continue upward. The
		/// result is null when the id does not exist.
		/// </summary>
		public DirectorySizeRecalcResult RecalcSize(long id)
		{
			using var context = GetConnection();
			return context.QueryFirstOrDefault<DirectorySizeRecalcResult>(RecalcSizeQuery, new { id });
		}

		/// <summary>
		/// Returns null when no root could be resolved for the id.
		/// </summary>
		public DocumentDirectory GetRoot(long id)
		{
			return GetRoots(new[] { id }).GetValueOrDefault(id);
		}

		/// <summary>
		/// Maps each requested id to its top-level directory in two passes. The first uses
		/// DirectoryHierarchies; ids it cannot resolve fall through to a recursive walk along
		/// ParentId.
		/// </summary>
		public Dictionary<long, DocumentDirectory> GetRoots(ICollection<long> ids)
		{
			if (ids == null || ids.Count == 0)
			{
				return new Dictionary<long, DocumentDirectory>();
			}

			var result = new Dictionary<long, DocumentDirectory>(ids.Count);
			using var context = GetConnection();
			// An id with no hierarchy rows is treated as its own root. Ids are grouped per root,
			// so ids 10 and 11 under root 1 produce one row {10, 11} plus root 1. The inner join
			// drops a candidate whose ParentId is not actually NULL.
			const string topBySql = @"
SELECT resolved.""DirectoryIds"", root.*
FROM
(
	SELECT COALESCE(top.""ParentId"", requested.""DirectoryId"") AS ""RootId"",
		array_agg(requested.""DirectoryId"") AS ""DirectoryIds""
	FROM unnest(:ids) AS requested(""DirectoryId"")
	LEFT JOIN LATERAL
	(
		-- Корень: предок, у которого самого нет предков
		SELECT hierarchy.""ParentId""
		FROM public.""DirectoryHierarchies"" hierarchy
		WHERE hierarchy.""DirectoryId"" = requested.""DirectoryId""
			AND NOT EXISTS
			(
				SELECT 1
				FROM public.""DirectoryHierarchies"" ancestor
				WHERE ancestor.""DirectoryId"" = hierarchy.""ParentId""
			)
		LIMIT 1
	) top ON true
	GROUP BY 1
) resolved
INNER JOIN public.""DocumentDirectories"" root
	ON root.""Id"" = resolved.""RootId""
	AND root.""ParentId"" IS NULL;";
			// splitOn "Id" hands the leading id array to long[] and the root columns to
			// DocumentDirectory; TryAdd keeps the first root found for each id.
			context.Query<long[], DocumentDirectory, DocumentDirectory>(topBySql,
				(directoryIds, root) =>
				{
					foreach (var directoryId in directoryIds)
					{
						result.TryAdd(directoryId, root);
					}

					return root;
				}, new { ids = ids.Distinct().ToArray() }, splitOn: "Id");

			// Ids still missing after the first pass are resolved by walking parents; an id whose
			// chain never reaches a NULL parent stays absent from the result.
			var unresolvedIds = ids.Distinct().Where(id => !result.ContainsKey(id)).ToArray();
			if (unresolvedIds.Length == 0)
			{
				return result;
			}

			const string recursiveRootsSql = @"
WITH RECURSIVE parents AS
(
	SELECT requested.""DirectoryId"", directory.""Id"", directory.""ParentId""
	FROM unnest(:ids) AS requested(""DirectoryId"")
	JOIN public.""DocumentDirectories"" directory ON directory.""Id"" = requested.""DirectoryId""
	UNION
	-- UNION останавливает цикл; оборванная цепочка не достигает корня с NULL ParentId.
	SELECT child.""DirectoryId"", parent.""Id"", parent.""ParentId""
	FROM parents child
	JOIN public.""DocumentDirectories"" parent ON parent.""Id"" = child.""ParentId""
)
SELECT array_agg(parents.""DirectoryId"") AS ""DirectoryIds"", root.*
FROM parents
JOIN public.""DocumentDirectories"" root ON root.""Id"" = parents.""Id""
WHERE parents.""ParentId"" IS NULL
GROUP BY root.""Id"", root.""Hash"", root.""OwnerId"";";
			context.Query<long[], DocumentDirectory, DocumentDirectory>(recursiveRootsSql,
				(directoryIds, root) =>
				{
					foreach (var directoryId in directoryIds)
					{
						result.TryAdd(directoryId, root);
					}

					return root;
				}, new { ids = unresolvedIds }, splitOn: "Id");
			return result;
		}

		/// <summary>
		/// True when the directory or any ancestor is Trash or GlobalTrash, or when the upward
		/// chain never reaches a top-level row. An unknown id yields an empty hierarchy and
		/// therefore true.
		/// </summary>
		public bool IsUnavailableHierarchy(long id)
		{
			using var context = GetConnection();
			const string sql = @"
WITH RECURSIVE hierarchy AS (
	SELECT ""Id"", ""ParentId"", ""Type""
	FROM public.""DocumentDirectories""
	WHERE ""Id"" = :id
	UNION
	SELECT parent.""Id"", parent.""ParentId"", parent.""Type""
	FROM public.""DocumentDirectories"" parent
	JOIN hierarchy child ON child.""ParentId"" = parent.""Id""
)
SELECT
	EXISTS (SELECT 1 FROM hierarchy WHERE ""Type"" IN (:trashType, :globalTrashType))
	OR NOT EXISTS (SELECT 1 FROM hierarchy WHERE ""ParentId"" IS NULL);";
			return context.ExecuteScalar<bool>(sql, new { id, trashType = (int)DirectoryType.Trash, globalTrashType = (int)DirectoryType.GlobalTrash });
		}

		/// <summary>
		/// Receives the Id and Hash columns returned by the INSERT in InsertDirectories.
		/// </summary>
		private class InsertedDirectoryMap
		{
			public long Id { get; set; }

			public string Hash { get; set; }
		}
	}
}
