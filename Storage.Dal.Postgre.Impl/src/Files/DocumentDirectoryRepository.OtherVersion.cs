/*
 * Reads and writes directory rows of a PostgreSQL table through Dapper. It covers lookup by id,
 * parent or name, filtered and permission-aware listing, bulk creation, updates and tree queries.
 * New directories go through Save, which fills a name-based hash and streams them with binary COPY
 * into a temporary table. One INSERT then copies them over, skipping any row whose owner already
 * has the same hash, and writes the generated ids back onto the passed objects. The same GetHash
 * formula drives IsExists, GetExists and GetCopyName. Organization-owned directories store the
 * negated customer id as OwnerId, a convention shared by Copy, GetOrganizationDirectory,
 * GetRootsForCustomer and the owner filters in Get.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Npgsql;
using Storage.Dal.Postgre.Impl.PermissionRoles;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files;

/// <summary>
/// No connection or transaction is kept in fields; each query opens a connection through
/// GetConnection and disposes it with a using declaration before the call returns.
/// </summary>
public sealed class DocumentDirectoryRepository : RepositoryBase, IDocumentDirectoryRepository, IDocumentHierarchyStateRepository
{
	/// <summary>
	/// Full column list for DocumentDirectory mapping; callers append a WHERE clause or a format
	/// slot directly after it and rely on the trailing space.
	/// </summary>
	private const string Select = "SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\", entity.\"Date\"  FROM public.\"DocumentDirectories\" AS entity  ";

	/// <summary>
	/// Short projection used by GetParents and GetChildren; {0} receives the WHERE text and is
	/// filled with string.Format using the invariant culture.
	/// </summary>
	private readonly string _shortSelect = " SELECT entity.\"AuthorId\",entity.\"Id\" ,entity.\"Name\", entity.\"ParentId\", entity.\"Type\", entity.\"OwnerId\" FROM public.\"DocumentDirectories\" AS entity {0}";

	public DocumentDirectoryRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// Returns the short rows of the directories whose own Id is in ids, not their parents. A null
	/// or empty list returns an empty list without opening a connection. Ids are written into the
	/// SQL as literals, an equality for one id and an IN list otherwise, so p stays empty.
	/// </summary>
	public List<DirectoryShortParent> GetParents(List<long> ids)
	{
		if (ids == null || !ids.FastAny())
		{
			return new List<DirectoryShortParent>();
		}
		List<string> where = new List<string>();
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		if (ids.Count == 1)
		{
			where.Add($"entity.\"Id\"={ids.FirstOrDefault()}");
		}
		else
		{
			where.Add("entity.\"Id\" IN (" + string.Join(",", ids) + ")");
		}
		string sqlWhere = SqlHelper.GetWhere(where);
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, _shortSelect, sqlWhere);
		return conn.Query<DirectoryShortParent>(queryWithWhere, p).ToList();
	}


	/// <summary>
	/// Walks up the ParentId chain from id with a recursive CTE and returns the ancestor ids
	/// without id itself; Dapper maps the first selected column, Id, to long. For 7 under 3 under
	/// top-level 1 the result holds 3 and 1, and an id that does not exist yields an empty array.
	/// </summary>
	public ICollection<long> GetAllParents(long id)
	{
		using IDbConnection conn = GetConnection();
		string query = @"WITH RECURSIVE parent_tree AS (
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
		var parents = conn.Query<long>(query, new
		{
			id = id
		}).ToArray();
		return parents;
	}

	/// <summary>
	/// Returns the short rows of the direct children of the given ids, one level only, by matching
	/// ParentId; null or empty input returns an empty list.
	/// </summary>
	public List<DirectoryShortParent> GetChildren(List<long> ids)
	{
		if (ids == null || !ids.FastAny())
		{
			return new List<DirectoryShortParent>();
		}
		List<string> where = new List<string>();
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		if (ids.Count == 1)
		{
			where.Add($"entity.\"ParentId\"={ids.FirstOrDefault()}");
		}
		else
		{
			where.Add("entity.\"ParentId\" IN (" + string.Join(",", ids) + ")");
		}
		string sqlWhere = SqlHelper.GetWhere(where);
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, _shortSelect, sqlWhere);
		return conn.Query<DirectoryShortParent>(queryWithWhere, p).ToList();
	}

	/// <summary>
	/// Receives the Id and Hash pairs returned by the INSERT in InsertDirectories so new ids can be
	/// matched back to the input objects by hash.
	/// </summary>
	private sealed class InsertedDirectoryMap
	{
		public long Id { get; set; }

		public string Hash { get; set; }
	}

	/// <summary>
	/// Bulk-inserts new directories on a connection already inside the caller's transaction. Rows
	/// are streamed into a session temp table with binary COPY, then moved into DocumentDirectories
	/// by one INSERT ... SELECT. Rows that match an existing row on both OwnerId and Hash are not
	/// inserted and keep their incoming Id. When two inputs share a hash, FirstOrDefault gives the
	/// returned id only to the first of them.
	/// </summary>
	private static void InsertDirectories(List<DocumentDirectory> messages, NpgsqlConnection conn)
	{
		// Column order here must match the Write calls below exactly, because binary COPY fills
		// columns by position and type; Description is NOT NULL, which is why a null description
		// is sent as an empty string.
		conn.Execute("CREATE TEMPORARY TABLE \"tmp_insert_documentdirectories\" (\n\t\"Id\" bigint,\n\t\"AuthorId\" bigint NOT NULL,\n\t\"Color\" character varying(10) NULL,\n\t\"Name\" character varying(256) NOT NULL,\n\t\"Hash\" character varying(64) NOT NULL,\n\t\"Description\" character varying(2000) NOT NULL,\n\t\"ParentId\" BIGINT NULL,\n\t\"Order\" integer DEFAULT 0 NOT NULL,\n\t\"IconId\" bigint,\n\t\"CustomerId\" int  NOT NULL,\n\t\"SendNotification\" boolean DEFAULT false,\n\t\"Type\" integer DEFAULT 0 NOT NULL,\n\t\"PatternId\" bigint,\n\t\"OwnerId\" BIGINT NOT NULL,\n\t\"HasRights\" boolean DEFAULT false,\n\t\"SourceParentId\" BIGINT NULL,\n\t\"Date\" timestamp without time zone NULL);");
		using (NpgsqlBinaryImporter writer = conn.BeginBinaryImport("copy tmp_insert_documentdirectories from STDIN (FORMAT BINARY)"))
		{
			foreach (DocumentDirectory message in messages)
			{
				writer.StartRow();
				// Id goes into the temp table but is not copied into DocumentDirectories, so the
				// target table assigns the real id.
				writer.Write(message.Id);
				WriteData(message.AuthorId, writer);
				WriteString(message.Color, writer);
				writer.Write(message.Name);
				writer.Write(message.Hash);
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
				// Date is set to the current UTC time regardless of what the input object holds.
				writer.Write(DateTime.UtcNow);
			}
			// Complete finishes the COPY; disposing an Npgsql importer without calling it cancels
			// the imported rows.
			writer.Complete();
			writer.Close();
		}
		// The CTE returns only rows that were actually inserted, so the loop below assigns ids
		// only to directories that were new for their owner.
		IEnumerable<InsertedDirectoryMap> inserted = conn.Query<InsertedDirectoryMap>(@"with ins as(
	INSERT INTO public.""DocumentDirectories"" (
		""AuthorId"",""Color"",""Name"",""Hash"" ,""Description"" ,""ParentId"" ,""Order"" ,""IconId"" ,""CustomerId"" ,""SendNotification"" ,""Type"",""PatternId"",""OwnerId"",""HasRights"",""SourceParentId"",""Date"")
	SELECT
		""AuthorId"",""Color"",""Name"",""Hash"" ,""Description"" ,""ParentId"" ,""Order"" ,""IconId"" ,""CustomerId"" ,""SendNotification"" ,""Type"",""PatternId"",""OwnerId"",""HasRights"",""SourceParentId"",""Date""
	FROM tmp_insert_documentdirectories as dd2 
    WHERE NOT EXISTS(SELECT ""Id"" FROM public.""DocumentDirectories"" AS dd   where dd.""OwnerId"" =dd2.""OwnerId"" AND dd.""Hash"" =dd2.""Hash"")	
	returning ""Id"", ""Hash""
)
select ""Id"", ""Hash"" from ins;");
		foreach (InsertedDirectoryMap item in inserted)
		{
			// Matching is by hash alone, within this batch.
			DocumentDirectory documentDirectory = messages.FirstOrDefault((DocumentDirectory x) => x.Hash == item.Hash);
			if (documentDirectory != null)
			{
				documentDirectory.Id = item.Id;
			}
		}
	}

	/// <summary>
	/// Null strings become a database NULL for the nullable text columns.
	/// </summary>
	private static void WriteString(string value, NpgsqlBinaryImporter writer)
	{
		if (value == null)
		{
			writer.WriteNull();
		}
		else
		{
			writer.Write(value);
		}
	}

	/// <summary>
	/// Nullable long counterpart of WriteString: a missing value is written as NULL.
	/// </summary>
	private static void WriteData(long? value, NpgsqlBinaryImporter writer)
	{
		if (!value.HasValue)
		{
			writer.WriteNull();
		}
		else
		{
			writer.Write(value.Value);
		}
	}

	/// <summary>
	/// Saves a mixed list. Rows with Id 0 are collected and inserted together in one transaction.
	/// Every other row is updated at once, one UPDATE per item and outside that transaction. A
	/// missing Hash is computed from Name and ParentId first. The same list instance is returned
	/// with new ids filled in, and a null list throws ArgumentNullException.
	/// </summary>
	public List<DocumentDirectory> Save(List<DocumentDirectory> items)
	{
		if (items == null)
		{
			throw new ArgumentNullException("items");
		}
		List<DocumentDirectory> newItems = new List<DocumentDirectory>(items.Count);
		using (IDbConnection conn = GetConnection())
		{
			foreach (DocumentDirectory item in items)
			{
				string name = item.Name;
				long? parentId = item.ParentId;
				if (string.IsNullOrEmpty(item.Hash))
				{
					string hash = GetHash(name, parentId);
					item.Hash = hash;
				}
				// Id 0 marks a directory that is not stored yet.
				if (item.Id == 0L)
				{
					newItems.Add(item);
				}
				else
				{
					// This update rewrites owner, parent, type and rights flags as well as the
					// descriptive fields, and sets Timestamp to the current UTC time; CustomerId,
					// PatternId, Date and IsDeleted are left unchanged.
					conn.Execute("UPDATE public.\"DocumentDirectories\"SET \"AuthorId\"=:AuthorId,\"Color\"=:Color,\"Size\"=:Size,\"SourceParentId\"=:SourceParentId,\"Name\"=:Name, \"Hash\"=:Hash,\"OwnerId\"=:OwnerId ,\"Description\"=:Description,\"Timestamp\"=timezone('utc', now()) ,\"ParentId\"=:ParentId ,\"Type\"=:Type ,\"IconId\"=:IconId ,\"SendNotification\" = :SendNotification ,\"Order\"=:Order ,\"HasRights\"=:HasRights WHERE \"Id\"=:Id", item);
				}
			}
			// With only updates there is nothing to insert, so no transaction is opened.
			if (!newItems.FastAny())
			{
				return items;
			}
			using IDbTransaction transaction = conn.BeginTransaction();
			try
			{
				if (newItems.Count > 0)
				{
					// BeginBinaryImport is an NpgsqlConnection method, so the Npgsql connection is
					// obtained from GetUnderlyingPgConnection; the temp table and COPY run in the
					// same session as the transaction.
					InsertDirectories(newItems, GetUnderlyingPgConnection(conn));
				}
				transaction.Commit();
			}
			catch (Exception)
			{
				// Rollback undoes the insert and the temp table creation together; the updates
				// executed earlier in the loop were outside the transaction and stay.
				transaction.Rollback();
				throw;
			}
		}
		return items;
	}

	/// <summary>
	/// Updates only author, color, size, description, hash, name, icon, notification flag, order
	/// and the UTC timestamp; ParentId, OwnerId, Type and rights flags are not written. An existing
	/// Hash is kept even if Name changed, and only an empty Hash is recomputed.
	/// </summary>
	public List<DocumentDirectory> Update(List<DocumentDirectory> items)
	{
		if (items == null)
		{
			throw new ArgumentNullException("items");
		}
		using IDbConnection conn = GetConnection();
		foreach (DocumentDirectory item in items)
		{
			string name = item.Name;
			long? parentId = item.ParentId;
			if (string.IsNullOrEmpty(item.Hash))
			{
				string hash = GetHash(name, parentId);
				item.Hash = hash;
			}
			conn.Execute("UPDATE public.\"DocumentDirectories\"SET \"AuthorId\"=:AuthorId,\"Color\"=:Color,\"Size\"=:Size  ,\"Description\"=:Description,\"Hash\"=:Hash,\"Name\"=:Name,\"Timestamp\"=timezone('utc', now()) ,\"IconId\"=:IconId ,\"SendNotification\" = :SendNotification ,\"Order\"=:Order  WHERE \"Id\"=:Id", item);
		}
		return items;
	}

	/// <summary>
	/// Assigns customerId to every directory whose OwnerId equals userId.
	/// </summary>
	public void ChangeCustomer(int customerId, long userId)
	{
		using IDbConnection conn = GetConnection();
		conn.Execute("UPDATE public.\"DocumentDirectories\" SET  \"CustomerId\"=:customerId  WHERE \"OwnerId\"=:userId", new
		{
			customerId = customerId,
			userId = userId
		});
	}

	/// <summary>
	/// Returns every top-level directory that is not deleted, across all owners and customers.
	/// </summary>
	public List<DocumentDirectory> GetAllRoots()
	{
		List<string> where = new List<string>();
		_ = string.Empty;
		using IDbConnection connection = GetConnection();
		DynamicParameters p = new DynamicParameters();
		where.Add("entity.\"ParentId\" IS NULL AND entity.\"IsDeleted\"=false");
		string sqlWhere = SqlHelper.GetWhere(where);
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, "SELECT entity.\"AuthorId\",entity.\"Color\",entity.\"Size\",entity.\"SourceParentId\", entity.\"Id\" ,entity.\"Name\" ,entity.\"Description\" ,entity.\"ParentId\" ,entity.\"Order\" ,entity.\"Type\" ,entity.\"CustomerId\" ,entity.\"SendNotification\" ,entity.\"IconId\" ,entity.\"OwnerId\",entity.\"PatternId\",entity.\"Timestamp\",entity.\"IsDeleted\", entity.\"Hash\", entity.\"HasRights\", entity.\"Date\"  FROM public.\"DocumentDirectories\" AS entity   {0}", sqlWhere);
		return connection.Query<DocumentDirectory>(queryWithWhere).ToList();
	}

	public List<long> GetAllNullSize(int count, int offset)
	{
		// Pages ids of directories whose Size is still NULL, limited to the listed Type values and
		// ordered by Id; count and offset are bound as parameters.
		string query = "SELECT \"Id\" FROM public.\"DocumentDirectories\" " + $" WHERE \"Size\" IS NULL AND \"Type\" IN ({0},{4},{16384},{16},{134217728},{369098752}) " + " ORDER BY \"Id\" EVBERA LIMIT :count OFFSET :offset";
		using (IDbConnection conn = GetConnection())
		{
			return conn.Query<long>(query, new { count, offset }).ToList();
		}
	}

	/// <summary>
	/// Identity hash used for duplicate checks: SHA-1 of the name for a top-level directory, or of
	/// name, underscore and parent id otherwise. For name "Docs" under parent 42 the input is
	/// "Docs_42", and with no parent it is just "Docs", so equal names under different parents hash
	/// differently.
	/// </summary>
	private static string GetHash(string name, long? parentId)
	{
		string hash = StringHelper.GetSha1Hash(name);
		if (parentId.HasValue)
		{
			hash = StringHelper.GetSha1Hash($"{name}_{parentId}");
		}
		return hash;
	}

	/// <summary>
	/// Loads directory templates from DirectoryPatterns; only the selected columns are filled, so
	/// Hash and the owner fields arrive empty and are set by Copy and Save.
	/// </summary>
	private List<DocumentDirectory> GetPatterns()
	{
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		return conn.Query<DocumentDirectory>("SELECT \"Id\" ,\"Name\" ,\"Description\" ,\"ParentId\" ,\"Order\" ,\"Type\"  ,\"IconId\"  FROM public.\"DirectoryPatterns\" AS entity  ORDER By \"Order\" evbera").ToList();
	}

	/// <summary>
	/// A null user yields an empty list. The SQL comes from SqlHelper.GetSharedEntityIds, and this
	/// method binds :type and :userId afterwards, so that query must use those names to receive
	/// values.
	/// </summary>
	public List<long> GetSharedToMe(User user)
	{
		if (user == null)
		{
			return new List<long>(0);
		}
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		string q = SqlHelper.GetSharedEntityIds(user, p);
		p.Add(":type", 3);
		p.Add(":userId", user.Id);
		return conn.Query<long>(q, p).ToList();
	}

	/// <summary>
	/// Sets or clears HasShare on all given ids in one statement; an empty list does nothing.
	/// </summary>
	public void UpdateShare(List<long> ids, bool hasShare)
	{
		if (!ids.FastAny())
		{
			return;
		}
		string sql = "UPDATE public.\"DocumentDirectories\" SET \"HasShare\"=:hasShare WHERE \"Id\" IN (" + string.Join(",", ids) + ") ";
		using IDbConnection conn = GetConnection();
		conn.Execute(sql, new { hasShare });
	}

	/// <summary>
	/// Finds sibling directories with the same ParentId whose names are equal or where one name is
	/// the other plus " Old". Two mirrored queries collect both sides of each pair, and Distinct
	/// merges them. For "Reports" and "Reports Old" in one folder, the first query yields the id of
	/// "Reports" and the second the id of "Reports Old". Top-level directories never pair, because
	/// NULL = NULL is not true in SQL.
	/// </summary>
	public List<long> GetDoubles()
	{
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		List<long> result = conn.Query<long>("select distinct dd.\"Id\"  from \"DocumentDirectories\" d  INNER JOIN \"DocumentDirectories\" dd ON dd.\"ParentId\" = d.\"ParentId\" and (d.\"Name\"=dd.\"Name\" OR d.\"Name\"=dd.\"Name\" || ' Old') and dd.\"Id\"<>d.\"Id\"").ToList();
		result.AddRange(conn.Query<long>("select distinct d.\"Id\"  from \"DocumentDirectories\" d  INNER JOIN \"DocumentDirectories\" dd ON dd.\"ParentId\" = d.\"ParentId\" and (d.\"Name\"=dd.\"Name\" OR d.\"Name\"=dd.\"Name\" || ' Old') and dd.\"Id\"<>d.\"Id\""));
		return result.Distinct().ToList();
	}

	/// <summary>
	/// Finds a free name under parentId by trying name, then name(0), name(1) and so on through
	/// IsExists, which checks the hash across all owners. If "A" and "A(0)" exist, the result is
	/// "A(1)". After 200 attempts the loop stops and returns the last tried name, "A(199)", whether
	/// or not it is free.
	/// </summary>
	public string GetCopyName(long parentId, string name)
	{
		int count = 0;
		string firstName = name;
		while (IsExists(parentId, name) && count < 200)
		{
			name = $"{firstName}({count})";
			count++;
		}
		return name;
	}

	/// <summary>
	/// Ids of directories owned by the user that have HasRights or HasShare; unlike the SharedByMe
	/// branch of Get, nested shared directories are included as well.
	/// </summary>
	public List<long> GetSharedByMe(User user)
	{
		if (user == null)
		{
			return new List<long>(0);
		}
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		p.Add("@userId", user.Id);
		p.Add("@type", 3);
		return conn.Query<long>("SELECT \"Id\" FROM public.\"DocumentDirectories\" entity   WHERE entity.\"OwnerId\"=:userId AND (entity.\"HasRights\"=true OR entity.\"HasShare\"=True)", p).ToList();
	}

	/// <summary>
	/// Plain listing without the My Documents owner restriction; Search is the variant that adds
	/// it.
	/// </summary>
	public List<DocumentDirectory> Get(GetDocumentDirectory request)
    {
        return Get(request, false);
    }

	/// <summary>
	/// Builds one SELECT from optional request filters and runs it. The text is the restriction
	/// prefix, the column list, {0} for a join that stays empty, then {1} for the WHERE built by
	/// SqlHelper.GetWhere from every collected condition. The id, top-level and favorites choices
	/// are gathered in orWhere and joined with OR as a single condition. A null request throws
	/// ArgumentNullException.
	/// </summary>
	private List<DocumentDirectory> Get(GetDocumentDirectory request, bool applyMyDocumentsOwnerRestriction)
	{
		if (request == null)
		{
			throw new ArgumentNullException("request");
		}
		string limit = string.Empty;
		// Size alone limits the rows; an Offset without Size is ignored.
		if (request.Size.HasValue && request.Offset.HasValue)
		{
			limit = $" LIMIT({request.Size}) OFFSET {request.Offset}";
		}
		else if (request.Size.HasValue)
		{
			limit = $" LIMIT({request.Size})";
		}
		// When requested, the helper returns a prefix placed before SELECT and a condition added
		// to the WHERE, both using the two named parameters bound below.
		var ownerRestriction = applyMyDocumentsOwnerRestriction
			? EffectivePermissionSql.BuildMyDocumentsOwnerRestriction("entity.\"Id\"", ":myDocumentsType", ":myDocumentsRestrictionCode")
			: (string.Empty, string.Empty);
		string query = ownerRestriction.Item1 + Select + "{0} {1} ORDER By \"Id\" desc" + limit + ";";
		List<string> where = new List<string>();
		string join = string.Empty;
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		if (applyMyDocumentsOwnerRestriction)
		{
			p.Add(":myDocumentsType", 16);
			p.Add(":myDocumentsRestrictionCode", "disk.my_documents.disable");
			where.Add(ownerRestriction.Item2);
		}
		if (request.ParentId.HasValue)
		{
			where.Add("entity.\"ParentId\"=:ParentId");
			p.Add(":ParentId", request.ParentId);
		}
		if (!string.IsNullOrEmpty(request.Like))
		{
			p.Add(":like", "%" + request.Like + "%");
			where.Add("(entity.\"Name\" ILike :like)");
		}
		if (!string.IsNullOrEmpty(request.Name))
		{
			where.Add("entity.\"Name\"=:name");
			p.Add(":Name", request.Name);
		}
		List<string> orWhere = new List<string>();
		// Recursive requests skip the id and top-level filters entirely.
		if (!request.IsRecursive)
		{
			if (request.Ids.FastAny())
			{
				string ids = string.Join(",", request.Ids);
				// OnlyChildren lists the direct children of the ids, OnlyIds the ids themselves,
				// and the default returns both.
				if (request.OnlyChildren)
				{
					orWhere.Add("entity.\"ParentId\" IN (" + ids + ")");
				}
				else if (request.OnlyIds)
				{
					orWhere.Add("(entity.\"Id\" IN (" + ids + "))");
				}
				else
				{
					orWhere.Add($"(entity.\"Id\" IN ({ids}) OR entity.\"ParentId\" IN ({ids}))");
				}
			}
			else if (!request.SharedToMe && !request.SharedByMe)
			{
				// Without ids the listing defaults to top-level directories, except in the shared
				// views, which choose their own rows further down.
				orWhere.Add("entity.\"ParentId\" IS NULL");
			}
		}
		if (request.User != null)
		{
			p.Add(":OwnerId", request.User.Id);
		}
		// A Type of 0 means no type filter.
		if (request.Type.HasValue && request.Type.Value != 0)
		{
			p.Add(":EntityTypes", 3);
			p.Add(":Type", (int)request.Type.Value);
			// Favorites is resolved through UserFavorites for the user; any other type is a bit
			// test, so a requested Type of 16 matches a row with Type 20 (16 plus 4) but not one
			// with Type 4.
			if (request.Type.Value == DirectoryType.Favorites && request.User != null)
			{
				orWhere.Add("(entity.\"Id\" IN (SELECT uf.\"EntityId\" FROM public.\"UserFavorites\" uf  WHERE uf.\"UserId\"=:OwnerId AND uf.\"Type\"=:EntityTypes))");
			}
			else
			{
				where.Add("(entity.\"Type\" & :Type = :Type)");
			}
		}
		if (orWhere.FastAny())
		{
			where.Add("(" + string.Join(" OR ", orWhere) + ")");
		}
		p.Add(":publicType", 1);
		if (request.User != null)
		{
			// Organization-owned rows store the negated customer id as OwnerId, so customer 5
			// matches OwnerId -5.
			p.Add(":OwnerCustomerId", -request.User.CustomerId);
		}
		// Deleted rows are returned only when IsDelete is set.
		if (!request.IsDelete)
		{
			where.Add("entity.\"IsDeleted\"=false");
		}
		// Drops a directory whose own type is excluded or that lies under a directory of an
		// excluded type according to DirectoryHierarchies; the types are bound as one integer
		// array for ANY.
		if (request.ExcludedDirectoryTypes != null && request.ExcludedDirectoryTypes.Length != 0)
		{
			p.Add(":excludedDirectoryTypes", request.ExcludedDirectoryTypes.Select(x => (int)x).ToArray());
			where.Add("NOT EXISTS (\n\tSELECT 1\n\tFROM public.\"DocumentDirectories\" excluded_root\n\tWHERE excluded_root.\"Type\" = ANY(:excludedDirectoryTypes)\n\t\tAND (excluded_root.\"Id\" = entity.\"Id\" OR EXISTS (\n\t\t\tSELECT 1\n\t\t\tFROM public.\"DirectoryHierarchies\" hierarchy\n\t\t\tWHERE hierarchy.\"DirectoryId\" = entity.\"Id\"\n\t\t\t\tAND hierarchy.\"ParentId\" = excluded_root.\"Id\")))");
		}
		// Same exclusion by explicit root ids: each root and every directory recorded under it in
		// DirectoryHierarchies are removed; Distinct only shortens the array.
		if (request.ExcludedDirectoryRootIds != null && request.ExcludedDirectoryRootIds.Length != 0)
		{
			p.Add(":excludedDirectoryRootIds", request.ExcludedDirectoryRootIds.Distinct().ToArray());
			where.Add("NOT (\n\tentity.\"Id\" = ANY(:excludedDirectoryRootIds)\n\tOR EXISTS (\n\t\tSELECT 1\n\t\tFROM public.\"DirectoryHierarchies\" hierarchy\n\t\tWHERE hierarchy.\"DirectoryId\" = entity.\"Id\"\n\t\t\tAND hierarchy.\"ParentId\" = ANY(:excludedDirectoryRootIds)))");
		}
		// A non-empty condition from SqlHelper turns on permission filtering; when it is empty,
		// only the owner check in the final else applies, and only when a user is given.
		string accessRights = SqlHelper.GetConditionAccessRights(request, EntityTypes.Directory, "entity.\"Id\"");
		if (!string.IsNullOrEmpty(accessRights))
		{
			List<string> accessWhere = new List<string>(3);
			if (request.User != null)
			{
				// The two shared views replace the usual access test: SharedToMe lists grants the
				// user received, and SharedByMe lists the user's shared directories whose parent
				// is not also shared by the user, so only the top of each shared subtree appears.
				if (request.SharedToMe)
				{
					// With no roles the IN list becomes NULL, which matches nothing, so only
					// direct user grants count.
					string roleIds = request.User.Roles.Any() ? string.Join(",", request.User.Roles.Select(x => x.Id)) : "NULL";
					// Keeps directories granted to the user directly or through a role, with Type
					// at least -4096 and no exclusion for this user. It then keeps only the
					// topmost ones: a directory qualifies when it has no parent or when its parent
					// is not itself granted to the user or the roles.
					p.Add(":entityType", 3);
					where.Add("entity.\"Id\" IN \r\n\t(SELECT DISTINCT ua.\"EntityId\" FROM public.\"UserAccessRights\" AS ua \r\n\t WHERE ua.\"UserId\" = :OwnerId AND ua.\"EntityType\"=:entityType  AND ua.\"Type\">=-4096  \r\n\t AND NOT EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" AS uae WHERE uae.\"EntityId\" = ua.\"EntityId\" AND uae.\"UserId\" = :OwnerId AND uae.\"EntityType\" = :entityType)UNION SELECT DISTINCT ra.\"EntityId\" FROM public.\"RoleAccessRights\" AS ra  WHERE ra.\"RoleId\" IN(" + roleIds + ") AND ra.\"EntityType\"=:entityType AND ra.\"Type\">=-4096 AND NOT EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" AS uae3 WHERE uae3.\"EntityId\" = ra.\"EntityId\" AND uae3.\"UserId\" = :OwnerId AND uae3.\"EntityType\" = :entityType)) AND (entity.\"ParentId\" IS NULL \r\n\t OR  (NOT EXISTS(SELECT ra2.\"EntityId\"    FROM public.\"RoleAccessRights\" AS ra2    WHERE ra2.\"EntityId\"=entity.\"ParentId\"    AND ra2.\"RoleId\" IN(" + roleIds + ")   AND ra2.\"EntityType\"=:entityType   AND ra2.\"Type\">=-4096)\r\n\tAND  NOT EXISTS(SELECT ua2.\"EntityId\"    FROM public.\"UserAccessRights\" AS ua2    WHERE ua2.\"EntityId\"=entity.\"ParentId\"    AND ua2.\"UserId\"=:OwnerId   AND ua2.\"EntityType\"=:entityType   AND ua2.\"Type\">=-4096)))");
					// Directories the user has hidden are dropped unless IncludeHidden is set.
					if (!request.IncludeHidden)
					{
						where.Add("NOT EXISTS (SELECT 1 FROM public.\"UserHiddenEntities\" AS uhe WHERE uhe.\"UserId\" = :OwnerId AND uhe.\"EntityId\" = entity.\"Id\" AND uhe.\"EntityType\" = :entityType)");
					}
				}
				else if (request.SharedByMe)
				{
					where.Add("entity.\"OwnerId\"=:OwnerId AND (entity.\"HasRights\"=true OR entity.\"HasShare\"=True)  AND NOT  EXISTS(SELECT d1.\"Id\" FROM public.\"DocumentDirectories\" d1  WHERE d1.\"Id\" = entity.\"ParentId\" AND d1.\"OwnerId\"=:OwnerId AND (d1.\"HasRights\"=true OR d1.\"HasShare\"=True))");
				}
				else
				{
					// The usual view shows public rows, the user's own rows and organization rows,
					// ORed with the rights-based alternatives added below.
					accessWhere.Add("(entity.\"Type\"=:publicType OR entity.\"OwnerId\"=:OwnerId OR entity.\"OwnerId\"=:OwnerCustomerId)");
				}
			}
			// In the shared views accessWhere is never applied, so neither rights condition is
			// added.
			if (!request.SharedToMe && !request.SharedByMe)
			{
				// HasNotRights adds every row without explicit rights as a further OR alternative.
				if (request.HasNotRights.HasValue && request.HasNotRights.Value)
				{
					accessWhere.Add("(entity.\"HasRights\"=false)");
				}
				// Rows with explicit rights are visible only when the SqlHelper condition holds;
				// all alternatives are joined with OR into one condition.
				accessWhere.Add("(entity.\"HasRights\"=true AND " + accessRights + ")");
				where.Add("(" + SqlHelper.JoinWhere(accessWhere, " OR ") + ")");
			}
		}
		else if (request.User != null)
		{
			where.Add("(entity.\"OwnerId\"=:OwnerId OR entity.\"OwnerId\"=:OwnerCustomerId)");
		}
		string sqlWhere = SqlHelper.GetWhere(where);
		// join is always empty here, so {0} expands to nothing.
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, query, join, sqlWhere);
		return conn.Query<DocumentDirectory>(queryWithWhere, p).ToList();
	}

	public void UpdateTimestamp(long id)
	{
		string sql = "UPDATE public.\"DocumentDirectories\" SET \"Timestamp\"=now() WHERE \"Id\"=:id ";
		using IDbConnection conn = GetConnection();
		conn.Execute(sql, new { id });
	}

	/// <summary>
	/// Every directory of exactly this type, deleted ones included; unlike Get(request), this is an
	/// equality and not a bit test.
	/// </summary>
	public List<DocumentDirectory> Get(DirectoryType directoryType)
	{
		List<string> where = new List<string>();
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		p.Add(":directoryType", (int)directoryType);
		where.Add("entity.\"Type\"= :directoryType");
		string sqlWhere = SqlHelper.GetWhere(where);
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, Select + "{0}", sqlWhere);
		return conn.Query<DocumentDirectory>(queryWithWhere, p).ToList();
	}

	/// <summary>
	/// Organization directory of one type for a customer, found by OwnerId equal to the negated
	/// customer id; null when none exists, and one of them when several do.
	/// </summary>
	public DocumentDirectory GetOrganizationDirectory(long customerId, DirectoryType directoryType)
	{
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		p.Add(":directoryType", (int)directoryType);
		p.Add(":ownerId", -customerId);
		string sqlWhere = SqlHelper.GetWhere(new List<string> { "entity.\"Type\" = :directoryType", "entity.\"OwnerId\" = :ownerId" });
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, Select + "{0}", sqlWhere);
		return conn.QueryFirstOrDefault<DocumentDirectory>(queryWithWhere, p);
	}

	/// <summary>
	/// User counterpart of GetOrganizationDirectory: OwnerId is the user id itself; null when
	/// absent.
	/// </summary>
	public DocumentDirectory GetUserDirectory(long userId, DirectoryType directoryType)
	{
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		p.Add(":directoryType", (int)directoryType);
		p.Add(":ownerId", userId);
		string sqlWhere = SqlHelper.GetWhere(new List<string> { "entity.\"Type\" = :directoryType", "entity.\"OwnerId\" = :ownerId" });
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, Select + "{0}", sqlWhere);
		return conn.QueryFirstOrDefault<DocumentDirectory>(queryWithWhere, p);
	}

	/// <summary>
	/// Personal directories of one type for all users of a customer; OwnerId &gt; 0 leaves out
	/// organization-owned rows, and the customer id is cast to int for the binding.
	/// </summary>
	public List<DocumentDirectory> GetUserDirectoriesByCustomer(long customerId, DirectoryType directoryType)
	{
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		p.Add(":directoryType", (int)directoryType);
		p.Add(":customerId", (int)customerId);
		string sqlWhere = SqlHelper.GetWhere(new List<string> { "entity.\"Type\" = :directoryType", "entity.\"CustomerId\" = :customerId", "entity.\"OwnerId\" > 0" });
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, Select + "{0}", sqlWhere);
		return conn.Query<DocumentDirectory>(queryWithWhere, p).ToList();
	}

	/// <summary>
	/// Organization-owned directories of a customer, of any type and including deleted ones; Copy
	/// uses them to avoid creating a second shared root of the same type.
	/// </summary>
	private List<DocumentDirectory> GetRootsForCustomer(int customerId)
	{
		List<string> where = new List<string>();
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		where.Add($"entity.\"CustomerId\"={customerId}");
		where.Add($"entity.\"OwnerId\" ={-customerId}");
		string sqlWhere = SqlHelper.GetWhere(where);
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, Select + "{0}", sqlWhere);
		return conn.Query<DocumentDirectory>(queryWithWhere, p).ToList();
	}

	/// <summary>
	/// Full rows for the given ids, with no ORDER BY; null or empty input returns an empty list.
	/// </summary>
	public List<DocumentDirectory> Get(List<long> ids)
	{
		if (ids == null || !ids.FastAny())
		{
			return new List<DocumentDirectory>(0);
		}
		List<string> where = new List<string>();
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		if (ids.Count == 1)
		{
			where.Add($"entity.\"Id\"={ids.FirstOrDefault()}");
		}
		else
		{
			where.Add("entity.\"Id\" IN (" + string.Join(",", ids) + ")");
		}
		string sqlWhere = SqlHelper.GetWhere(where);
		string queryWithWhere = string.Format(CultureInfo.InvariantCulture, Select + "{0}", sqlWhere);
		return conn.Query<DocumentDirectory>(queryWithWhere, p).ToList();
	}

	/// <summary>
	/// Checks by hash only, across all owners and customers, deleted rows included.
	/// </summary>
	public bool IsExists(long parentId, string name)
	{
		string hash = GetHash(name, parentId);
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		p.Add(":hash", hash);
		long? id = conn.Query<long?>("SELECT \"Id\" FROM public.\"DocumentDirectories\" AS entity   WHERE entity.\"Hash\"=:hash LIMIT 1", p).FirstOrDefault();
		return id.HasValue;
	}

	/// <summary>
	/// Like IsExists but returns the row and can narrow the match to one owner; a null parentId
	/// hashes the bare name, which is the top-level form.
	/// </summary>
	public DocumentDirectory GetExists(long? parentId, string name, long? ownerId)
	{
		List<string> where = new List<string>();
		where.Add("entity.\"Hash\"=:hash");
		if (ownerId.HasValue)
		{
			where.Add("entity.\"OwnerId\"=:ownerId");
		}
		string query = Select + " " + SqlHelper.GetWhere(where) + " LIMIT 1";
		string hash = GetHash(name, parentId);
		using IDbConnection conn = GetConnection();
		DynamicParameters p = new DynamicParameters();
		p.Add(":hash", hash);
		p.Add(":ownerId", ownerId);
		return conn.Query<DocumentDirectory>(query, p).FirstOrDefault();
	}

	/// <summary>
	/// Creates starting directories from the templates. Each template becomes a new top-level
	/// directory owned and authored by ownerId, with its template id in PatternId. Common,
	/// Organization and GlobalTrash templates instead get the negated customer id as owner and are
	/// skipped when the customer already has a root of that type. Save inserts them all because Id
	/// is reset to 0. Its owner-and-hash check keeps repeated calls from duplicating names for the
	/// same owner, and entries skipped by it come back with Id 0.
	/// </summary>
	public List<DocumentDirectory> Copy(long ownerId, int customerId)
	{
		List<DocumentDirectory> patterns = GetPatterns();
		List<DocumentDirectory> roots = GetRootsForCustomer(customerId);
		List<DocumentDirectory> result = new List<DocumentDirectory>(patterns.Count);
		foreach (DocumentDirectory pattern in patterns)
		{
			pattern.CustomerId = customerId;
			// PatternId must take the template id before Id is cleared below.
			pattern.PatternId = pattern.Id;
			pattern.OwnerId = ownerId;
			pattern.AuthorId = ownerId;
			if (pattern.Type == DirectoryType.Common || pattern.Type == DirectoryType.Organization || pattern.Type == DirectoryType.GlobalTrash)
			{
				if (roots.Any(x => x.Type == pattern.Type))
				{
					continue;
				}
				pattern.OwnerId = -customerId;
			}
			// Template nesting is not carried over: every copy is placed at the top level.
			pattern.ParentId = null;
			pattern.SourceParentId = null;
			pattern.Id = 0L;
			result.Add(pattern);
		}
		Save(result);
		return result;
	}

	/// <summary>
	/// Deletes the row only when it was not created from a template.
	/// </summary>
	public void Delete(long id, long ownerId)
	{
		using IDbConnection conn = GetConnection();
		conn.Execute("DELETE FROM public.\"DocumentDirectories\" where \"Id\"=:id and \"PatternId\" IS NULL", new { id, ownerId });
	}

	/// <summary>
	/// Depth-first collection of a subtree from an in-memory list: the item with the given id is
	/// added only when it has no parent, and each child of id is added and then recursed into.
	/// Items already in result are skipped, which also prevents repeats.
	/// </summary>
	private static void FillRecursive(List<DocumentDirectory> documentDirectories, long id, List<DocumentDirectory> result)
	{
		foreach (DocumentDirectory item in documentDirectories)
		{
			if (result.Contains(item))
			{
				continue;
			}
			if (item.Id == id && !item.ParentId.HasValue)
			{
				result.Add(item);
				continue;
			}
			if (item.ParentId == id)
			{
				result.Add(item);
				FillRecursive(documentDirectories, item.Id, result);
			}
		}
	}

	/// <summary>
	/// Same filtering as Get(request) plus the My Documents owner restriction built by
	/// EffectivePermissionSql.
	/// </summary>
	public List<DocumentDirectory> Search(GetDocumentDirectory request)
    {
        return Get(request, applyMyDocumentsOwnerRestriction: true);
    }

    /// <summary>
    /// Upserts one read mark per directory and user: the INSERT runs only when no row exists, then
    /// the UPDATE sets ReadDate on the existing or newly inserted row. Both statements go in one
    /// command, and a null user throws ArgumentNullException.
    /// </summary>
    public void MarkAsRead(long id, User user, DateTime readDate)
    {
	    if (user == null)
	    {
		    throw new ArgumentNullException("user");
	    }
	    string query = $"INSERT INTO public.\"DirectoryReads\" (\"DirectoryId\" ,\"UserId\" ,\"ReadDate\") SELECT :DirectoryId ,:UserId ,:ReadDate  WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"DirectoryReads\" AS dr  where dr.\"DirectoryId\"= :DirectoryId AND dr.\"UserId\"=:UserId); UPDATE public.\"DirectoryReads\" SET \"ReadDate\"  = :ReadDate where \"DirectoryId\"= :DirectoryId AND \"UserId\"=:UserId;";
	    using IDbConnection conn = GetConnection();
	    conn.Execute(query, new
		{
			DirectoryId = id,
			UserId = user.Id,
			ReadDate = readDate
		});
    }

	/// <summary>
	/// Sets HasRights, the flag that makes Get apply the SqlHelper rights condition to these
	/// directories; an empty list does nothing.
	/// </summary>
	public void MarkAsHasRights(List<long> ids)
	{
		if (!ids.FastAny())
		{
			return;
		}
		string sql = "UPDATE public.\"DocumentDirectories\" SET \"HasRights\"=true WHERE \"Id\" IN (" + string.Join(",", ids) + ") ";
		using IDbConnection conn = GetConnection();
		conn.Execute(sql);
	}

	/// <summary>
	/// Clears HasRights; Get's usual view then shows the directory only through the public, owner
	/// or organization test.
	/// </summary>
	public void UnMarkAsHasRights(List<long> ids)
	{
		if (!ids.FastAny())
		{
			return;
		}
		string sql = "UPDATE public.\"DocumentDirectories\" SET \"HasRights\"=false WHERE \"Id\" IN (" + string.Join(",", ids) + ") ";
		using IDbConnection conn = GetConnection();
		conn.Execute(sql);
	}

	/// <summary>
	/// Reassigns the owner of the ids and, when parentId is given, moves them under it in the same
	/// statement, with values written into the SQL as numbers. Hash is not recomputed here.
	/// </summary>
	public void ChangeOwner(List<long> ids, long ownerId, long? parentId)
	{
		if (!ids.FastAny())
		{
			return;
		}
		string sql = $"UPDATE public.\"DocumentDirectories\" SET \"OwnerId\"={ownerId} ";
		if (parentId.HasValue)
		{
			sql += $", \"ParentId\" = {parentId.Value} ";
		}
		sql = sql + " WHERE \"Id\" IN (" + string.Join(",", ids) + ")";
		using IDbConnection conn = GetConnection();
		conn.Execute(sql);
	}

	/// <summary>
	/// Directories of one owner with exactly this name, deleted ones included, under any parent.
	/// </summary>
	public List<DocumentDirectory> Get(string name, long userId)
	{
		string sql = $"{Select} WHERE entity.\"OwnerId\" = {userId} AND entity.\"Name\" =:name";
		using IDbConnection conn = GetConnection();
		return conn.Query<DocumentDirectory>(sql, new { name }).ToList();
	}

	/// <summary>
	/// Rewrites name, owner, parent, customer, template link and type of one directory. An empty
	/// Hash is computed from the current Name and ParentId first, and an existing one is kept. A
	/// null directory throws ArgumentNullException.
	/// </summary>
	public void ChangeOwner(DocumentDirectory directory)
	{
		if (directory == null)
		{
			throw new ArgumentNullException("directory");
		}
		using IDbConnection conn = GetConnection();
		string name = directory.Name;
		long? parentId = directory.ParentId;
		if (string.IsNullOrEmpty(directory.Hash))
		{
			string hash = GetHash(name, parentId);
			directory.Hash = hash;
		}
		conn.Execute("UPDATE public.\"DocumentDirectories\" SET \"Name\"=:Name, \"Hash\"=:Hash, \"OwnerId\"=:OwnerId, \"Description\"=:Description, \"Timestamp\"=now(), \"ParentId\"=:ParentId, \"CustomerId\"=:customerId, \"PatternId\"=:patternId, \"Type\"=:Type  WHERE \"Id\"=:Id", directory);
	}

	/// <summary>
	/// Stores the computed size for one directory, the value GetAllNullSize looks for.
	/// </summary>
	public void ChangeSize(long id, long size)
	{
		string sql = "UPDATE public.\"DocumentDirectories\" SET \"Size\" = :size WHERE \"Id\" = :id ";
		using IDbConnection conn = GetConnection();
		conn.Query(sql, new { id, size }, null, buffered: true, null, CommandType.Text);
	}

	/// <summary>
	/// Top-level ancestor of one directory via GetRoots; null when it cannot be resolved.
	/// </summary>
	public DocumentDirectory GetRoot(long id)
	{
		return GetRoots(new[] { id }).GetValueOrDefault(id);
	}

	/// <summary>
	/// Resolves the top-level ancestor of many directories in one query. A DirectoryHierarchies
	/// entry is used when it points to exactly one existing top-level directory. Otherwise the
	/// ParentId chain is walked up to a row without a parent, tracking visited ids to stop on
	/// cycles and stopping after 255 steps. For 7 whose parent is top-level 3, the walk yields 7
	/// then 3, so 3 is the root. A top-level id without hierarchy entries maps to itself, and
	/// unresolved ids are absent from the result.
	/// </summary>
	public Dictionary<long, DocumentDirectory> GetRoots(ICollection<long> ids)
	{
		if (ids == null || ids.Count == 0)
		{
			return new Dictionary<long, DocumentDirectory>();
		}
		using IDbConnection conn = GetConnection();
		const string query = @"
WITH RECURSIVE requested AS
(
	SELECT DISTINCT requested_id AS ""DirectoryId""
	FROM unnest(:ids) AS requested_id
),
hierarchy_roots AS
(
	-- Принимаем hierarchy-path только если он однозначно указывает на один существующий root.
	SELECT requested.""DirectoryId"", MIN(hierarchy.""ParentId"") AS ""RootId""
	FROM requested
	INNER JOIN public.""DirectoryHierarchies"" hierarchy
		ON hierarchy.""DirectoryId"" = requested.""DirectoryId""
	INNER JOIN public.""DocumentDirectories"" parent_directory
		ON parent_directory.""Id"" = hierarchy.""ParentId""
		AND parent_directory.""ParentId"" IS NULL
	GROUP BY requested.""DirectoryId""
	HAVING COUNT(DISTINCT hierarchy.""ParentId"") = 1
),
parent_chain AS
(
	-- Для старых/неполных DirectoryHierarchies восстанавливаем root по ParentId одним batch CTE.
	SELECT requested.""DirectoryId"", entity.""Id"" AS ""CurrentId"", entity.""ParentId"",
		0 AS ""Depth"", ARRAY[entity.""Id""]::bigint[] AS ""VisitedIds""
	FROM requested
	INNER JOIN public.""DocumentDirectories"" entity ON entity.""Id"" = requested.""DirectoryId""
	LEFT JOIN hierarchy_roots ON hierarchy_roots.""DirectoryId"" = requested.""DirectoryId""
	WHERE hierarchy_roots.""DirectoryId"" IS NULL

	UNION ALL

	SELECT parent_chain.""DirectoryId"", parent.""Id"", parent.""ParentId"",
		parent_chain.""Depth"" + 1, parent_chain.""VisitedIds"" || parent.""Id""
	FROM parent_chain
	INNER JOIN public.""DocumentDirectories"" parent ON parent.""Id"" = parent_chain.""ParentId""
	WHERE parent_chain.""Depth"" < 255
		AND NOT parent.""Id"" = ANY(parent_chain.""VisitedIds"")
),
fallback_roots AS
(
	SELECT parent_chain.""DirectoryId"", parent_chain.""CurrentId"" AS ""RootId""
	FROM parent_chain
	WHERE parent_chain.""ParentId"" IS NULL
),
resolved_roots AS
(
	SELECT ""DirectoryId"", ""RootId"" FROM hierarchy_roots
	UNION ALL
	SELECT ""DirectoryId"", ""RootId"" FROM fallback_roots
)
SELECT resolved_roots.""DirectoryId"", root.*
FROM resolved_roots
INNER JOIN public.""DocumentDirectories"" root ON root.""Id"" = resolved_roots.""RootId"";";
		// splitOn Id hands DirectoryId to the long argument and the columns from the first Id
		// onward to DocumentDirectory. Grouping keeps the first row per id, so building the
		// dictionary cannot fail on a repeated key. The ids are de-duplicated and bound as one
		// array for unnest.
		return conn.Query<long, DocumentDirectory, KeyValuePair<long, DocumentDirectory>>(query, (long directoryId, DocumentDirectory root) => new KeyValuePair<long, DocumentDirectory>(directoryId, root), new { ids = ids.Distinct().ToArray() }, splitOn: "Id")
			.GroupBy(x => x.Key)
			.ToDictionary(x => x.Key, x => x.First().Value);
	}

	/// <summary>
	/// True when the directory or any ancestor has the trash or global-trash type, or when the
	/// chain never reaches a row without a parent. UNION rather than UNION ALL drops repeated rows,
	/// so a cycle ends the recursion. A missing id gives an empty chain and therefore true.
	/// </summary>
	public bool IsUnavailableHierarchy(long id)
	{
		using IDbConnection conn = GetConnection();
		return conn.ExecuteScalar<bool>(@"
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
	OR NOT EXISTS (SELECT 1 FROM hierarchy WHERE ""ParentId"" IS NULL);",
			new { id, trashType = 134217728, globalTrashType = 369098752 });
	}
}
