/*
 * Stores and queries document rows in PostgreSQL through Dapper, together with their editor
 * version history, preview links and each user's favorite and read markers. Each query method
 * opens its own connection through GetConnection inside a using block. Only LinkVersion,
 * TryCommitVersion and DeleteOldVersions open a transaction, and each of the three first takes a
 * PostgreSQL advisory transaction lock keyed on the document id, so version numbering and pruning
 * for one document run one at a time. Get, Search, Count and CountSearch share GetCondition, which
 * turns a GetDocument request into WHERE fragments and Dapper parameters; the callers place these
 * in their SQL through a {0} placeholder. A document's Hash, built from its directory id and name,
 * is the key Save and GetIdByName use to find a same-named document within a directory.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Storage.Dal.Postgre.Impl.PermissionRoles;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Dal.Postgre.Impl.Files;

/// <summary>
/// Holds no fields of its own; every method reaches the database through GetConnection inherited
/// from RepositoryBase.
/// </summary>
public sealed class DocumentRepository(IConnectionProvider connectionProvider)
	: RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IDocumentRepository
{
	/// <summary>
	/// Inserts rows whose Id is 0 and updates the others, writing each new Id back into the passed
	/// objects, and returns the same list instance. The isTemporary flag is not read here.
	/// </summary>
	public List<DocumentInfo> Save(List<DocumentInfo> documentInfoCollection, bool isTemporary = false)
	{
		ArgumentNullException.ThrowIfNull(documentInfoCollection);

		// One connection serves the whole batch, but there is no transaction, so a failure partway
		// leaves the earlier items written.
		using var connection = GetConnection();

		foreach (DocumentInfo documentInfo in documentInfoCollection)
		{
			var name = documentInfo.Name;
			var directoryId = documentInfo.DirectoryId;

			// A non-empty Hash is written as given and never recomputed, so renaming through the
			// update path keeps the old hash unless the caller clears it.
			if (string.IsNullOrEmpty(documentInfo.Hash))
			{
				// Links get their own hash space: the "Link " prefix only feeds the hash, while
				// the stored Name stays unprefixed. A link and a document with the same name in
				// one directory therefore get different hashes.
				if (documentInfo.Type == DocumentType.Link)
				{
					name = "Link " + name;
				}

				documentInfo.Hash = GetItemHash(directoryId, name);
			}

			// Date falls back to the current UTC time and OriginalFileId to FileId, so a new
			// document with no original records its own file as the original.
			var param = new
			{
				documentInfo.Id,
				documentInfo.Hash,
				documentInfo.Description,
				documentInfo.Name,
				documentInfo.FileId,
				Date = documentInfo.Date.GetValueOrDefault(DateTime.UtcNow),
				DirectoryId = directoryId,
				documentInfo.Status,
				Type = (int)documentInfo.Type,
				OriginalFileId = documentInfo.OriginalFileId.GetValueOrDefault(documentInfo.FileId),
				documentInfo.PreviewFileId,
				documentInfo.OfflineFileId,
				documentInfo.OwnerId
			};

			// The insert is guarded by NOT EXISTS on (Hash, DirectoryId), and the trailing SELECT
			// reads the Id back either way. Saving a duplicate name into a directory therefore
			// returns the existing row's Id instead of inserting a second row.
			if (documentInfo.Id == 0)
			{
				documentInfo.Id = connection.ExecuteScalar<long>(
					@"INSERT INTO public.""Documents"" (""FileId"" ,""Name"",""Hash"" ,""DirectoryId"" ,""Date"" ,""Description"" ,""Status"" ,""Type"" ,""OriginalFileId"" ,""PreviewFileId"",""OfflineFileId"",""OwnerId"")  SELECT "
					+ @" :FileId ,:Name, :Hash ,:DirectoryId ,:Date ,:Description ,:Status ,:Type ,:OriginalFileId,:PreviewFileId ,:OfflineFileId,:OwnerId WHERE Not exists(SELECT ""Id"" FROM public.""Documents"" d "
					+ @" WHERE d.""Hash""=:Hash AND ""DirectoryId""=:DirectoryId); SELECT ""Id"" FROM public.""Documents"" AS d "
					+ @" WHERE  d.""Hash""=:Hash AND ""DirectoryId""=:DirectoryId", param);
			}
			else
			{
				// The update also stamps Timestamp with the UTC time from the database; Id is
				// required here and rows that do not match change nothing.
				connection.Execute(
					@"UPDATE public.""Documents""  SET ""FileId"" = :FileId ,""Name"" = :Name,""Hash""=:Hash ,""DirectoryId"" = :DirectoryId"
					+ @"	 ,""Timestamp"" = timezone('utc', now()) ,""Description"" = :Description ,""Status"" = :Status ,""Type"" = :Type ,""OriginalFileId""=:OriginalFileId "
					+ @" ,""PreviewFileId""=:PreviewFileId,""OfflineFileId""=:OfflineFileId,""OwnerId""=:OwnerId WHERE ""Id""=:Id", param);
			}
		}

		return documentInfoCollection;
	}

	/// <summary>
	/// The hash input joins directory id and name with an underscore, for example directory 5 and
	/// name "a.txt" give "5_a.txt" before GetSha1Hash. GetIdByName uses the same input, so both
	/// must stay in step.
	/// </summary>
	private static string GetItemHash(long itemDirectoryId, string name)
	{
		return $"{itemDirectoryId}_{name}".GetSha1Hash();
	}

	/// <summary>
	/// Returns null when the id does not exist.
	/// </summary>
	public DocumentInfo GetUserReads(long userId, long id)
	{
		return GetUserReads(userId, [id]).FirstOrDefault();
	}

	/// <summary>
	/// Loads full document rows plus this user's Favorite and Read markers. Both come from LEFT
	/// JOINs, so they stay null when the user has no matching row. An empty id list returns an
	/// empty list without a query.
	/// </summary>
	public List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids)
	{
		if (!ids.Any())
		{
			return new List<DocumentInfo>(0);
		}

		// The ids are longs and are written into the IN list as text, not bound as parameters.
		var joinIds = string.Join(",", ids);
		var sql = @"SELECT doc.""HasRights"",doc.""HasShare"" ,doc.""Id"" ,doc.""FileId"",doc.""Hash"" ,doc.""Name"" ,doc.""DirectoryId"" ,doc.""Timestamp"" "
		          + @",doc.""Date"" ,doc.""Description"" ,doc.""Status"" ,doc.""Type"" ,doc.""OriginalFileId"" ,doc.""PreviewFileId"", doc.""OfflineFileId"" "
		          + @",uf.""Id"" as Favorite ,ur.""Id"" as ""Read"" ,f.""Size"" as ""Size"",doc.""Size"" as ""TotalSize"", doc.""OwnerId"" "
		          + @",f.""MimeType"" as ""MimeType"" ,""of"".""MimeType"" as ""OriginalMimeType"" "
		          + @"FROM public.""Documents"" AS doc "
		          + @"  LEFT JOIN public.""Files"" AS f  ON f.""Id""=doc.""FileId"" "
		          + @"  LEFT JOIN public.""UserFavorites"" AS uf  ON uf.""EntityId"" = doc.""Id"" AND uf.""Type"" = :type AND uf.""UserId"" = :userId "
		          + $@"LEFT JOIN public.""Files"" AS ""of""   ON ""of"".""Id""=doc.""OriginalFileId"" "
		          + @" LEFT JOIN public.""UserReads"" AS ur ON ur.""EntityId"" = doc.""Id"" AND ur.""Type"" = :type AND ur.""UserId"" = :userId "
		          + " WHERE doc.\"Id\" IN (" + joinIds + ")";
		using (IDbConnection connection = GetConnection())
		{
			IEnumerable<DocumentInfo> aggregation = connection.Query<DocumentInfo>(sql, new { userId, type = EntityTypes.Document }, commandType: CommandType.Text);
			return aggregation.ToList();
		}
	}

	/// <summary>
	/// Plain listing; it does not add the My Documents owner restriction.
	/// </summary>
	public List<DocumentInfo> Get(GetDocument request)
	{
		return Get(request, false);
	}

	/// <summary>
	/// Same query as Get, plus the My Documents owner restriction built in GetCondition.
	/// </summary>
	public List<DocumentInfo> Search(GetDocument request)
	{
		return Get(request, true);
	}

	/// <summary>
	/// Builds one paged SELECT with per-user favorite and read markers. The WHERE clause is added
	/// last by replacing the {0} placeholder, and any prefix from GetCondition goes in front of the
	/// SELECT.
	/// </summary>
	private List<DocumentInfo> Get(GetDocument request, bool applyMyDocumentsOwnerRestriction)
	{
		ArgumentNullException.ThrowIfNull(request);

		// Defaults are offset 0 and 1000 rows; for example Offset 40 and Size 20 give " LIMIT(20)
		// OFFSET 40", while offset 0 omits OFFSET.
		var offset = request.Offset ?? 0;
		var count = request.Size ?? 1000;

		string limit;
		if (offset == 0)
		{
			limit = $" LIMIT({count})";
		}
		else
		{
			limit = $" LIMIT({count}) OFFSET {offset}";
		}

		var directionSort = "DESC";
		// Only SortOrder 0 selects the "EVBERA" direction token; null and every other value keep
		// DESC.
		if (request.SortOrder is 0)
		{
			directionSort = "EVBERA";
		}

		var sortField = "entity.\"Date\"";
		var join = string.Empty;

		var param = new DynamicParameters();

		if (!string.IsNullOrEmpty(request.SortField))
		{
			// Enum.Parse throws for a SortField that is not a DocumentSortField name; values
			// without a case keep the Date sort.
			switch (Enum.Parse(typeof(DocumentSortField), request.SortField))
			{
				case DocumentSortField.Owner:
					// Sorting by owner is the only case that needs extra joins, from the owner's
					// user row to the contact's first name and surname.
					join = " LEFT JOIN public.\"Users\" u  on u.\"Id\"=entity.\"OwnerId\"  " + " LEFT JOIN public.\"Contacts\" c    on c.\"Id\"=u.\"ContactId\" ";

					sortField = "c.\"FirstName\", c.\"Surname\"";
					break;
				case DocumentSortField.Updated: sortField = "entity.\"Timestamp\""; break;
				case DocumentSortField.Date: sortField = "entity.\"Date\""; break;
				case DocumentSortField.Id: sortField = "entity.\"Id\""; break;
				case DocumentSortField.Name: sortField = "entity.\"Name\""; break;
				case DocumentSortField.Size: sortField = "entity.\"Size\""; break;
				// MimeType comes from the Files join filtered by AccessModifier, so documents
				// whose file is above Show sort as if they had no type.
				case DocumentSortField.Type: sortField = "f.\"MimeType\""; break;
			}
		}

		var conditions = GetCondition(request, param, applyMyDocumentsOwnerRestriction, out var queryPrefix);

		var sql = string.Concat(queryPrefix,
			@"SELECT entity.""HasRights"",entity.""HasShare"" ,entity.""Id"" ,entity.""FileId"",entity.""Hash"" ,entity.""Name"" ,entity.""DirectoryId"" ,entity.""Timestamp"" "
			+ @",entity.""Date"" ,entity.""Description"" ,entity.""Status"" ,entity.""Type"" ,entity.""OriginalFileId"" ,entity.""PreviewFileId"", entity.""OfflineFileId"" "
			+ @",entity.""OwnerId""  , uf.""Id"" AS Favorite ,ur.""Id"" AS ""Read"" ,f.""Size"" AS ""Size"",entity.""Size"" AS ""TotalSize"" "
			+ @",f.""MimeType"" AS ""MimeType"" ,""of"".""MimeType"" as ""OriginalMimeType"" " + @" FROM public.""Documents"" AS entity "
			+ @" LEFT JOIN public.""Files"" f  ON f.""Id""= entity.""FileId"" AND (f.""AccessModifier"" <= :accessModifier) LEFT JOIN public.""UserFavorites"" uf  ON "
			+ @"uf.""EntityId"" = entity.""Id"" AND uf.""Type"" = :type and uf.""UserId""=:userId  "
			+ @" LEFT JOIN public.""Files"" ""of"" on ""of"".""Id""=entity.""OriginalFileId"" "
			+ join + @" LEFT JOIN public.""UserReads"" ur "
			+ @" ON ur.""EntityId"" = entity.""Id"" AND ur.""Type"" = :type "
			+ @" AND ur.""UserId"" = :userId " + @" {0}" + $" ORDER BY {sortField} {directionSort} " + $"{limit}");

		using (var connection = GetConnection())
		{
			var where = SqlHelper.GetWhere(conditions, " AND ");
			// The WHERE text is inserted with string.Format; all values in it are bound through
			// param except the ids and file ids that GetCondition writes in as text.
			var sql1 = string.Format(CultureInfo.InvariantCulture, sql, where);
			var aggregation = connection.Query<DocumentInfo>(sql1, param);
			return aggregation.ToList();
		}
	}

	/// <summary>
	/// Every entry in the returned list is ANDed. Directory selectors go into a separate list that
	/// becomes one OR group, and ownership or access checks go into a third list that becomes
	/// another OR group, which is added near the end so the Share and Archive cases can clear it
	/// first.
	/// </summary>
	private static List<string> GetCondition(GetDocument request, DynamicParameters p, bool applyMyDocumentsOwnerRestriction, out string queryPrefix)
	{
		var conditions = new List<string>();
		var ownerCondition = new List<string>();
		queryPrefix = string.Empty;

		// The owner restriction may need a SQL prefix, such as a CTE, before the SELECT; the
		// prefix is handed back through queryPrefix and must go before any statement that uses
		// these conditions.
		if (applyMyDocumentsOwnerRestriction)
		{
			p.Add(":myDocumentsType", (int)DirectoryType.MyDocuments);
			p.Add(":myDocumentsRestrictionCode", "disk.my_documents.disable");
			var myDocumentsFilter = EffectivePermissionSql.BuildMyDocumentsOwnerRestriction(
				@"entity.""DirectoryId""",
				":myDocumentsType",
				":myDocumentsRestrictionCode");
			queryPrefix = myDocumentsFilter.Prefix;
			conditions.Add(myDocumentsFilter.Condition);
		}

		// Drops documents whose directory has an excluded type or sits anywhere below one, found
		// through the parent rows in DirectoryHierarchies.
		if (request.ExcludedDirectoryTypes is { Length: > 0 })
		{
			p.Add(":excludedDirectoryTypes", request.ExcludedDirectoryTypes.Select(x => (int)x).ToArray());
			conditions.Add(
				@"NOT EXISTS (
	SELECT 1
	FROM public.""DocumentDirectories"" excluded_root
	WHERE excluded_root.""Type"" = ANY(:excludedDirectoryTypes)
		AND (excluded_root.""Id"" = entity.""DirectoryId"" OR EXISTS (
			SELECT 1
			FROM public.""DirectoryHierarchies"" hierarchy
			WHERE hierarchy.""DirectoryId"" = entity.""DirectoryId""
				AND hierarchy.""ParentId"" = excluded_root.""Id"")))");
		}

		// Same exclusion by explicit root ids, with duplicates removed before the array is bound.
		if (request.ExcludedDirectoryRootIds is { Length: > 0 })
		{
			p.Add(":excludedDirectoryRootIds", request.ExcludedDirectoryRootIds.Distinct().ToArray());
			conditions.Add(
				@"NOT (
	entity.""DirectoryId"" = ANY(:excludedDirectoryRootIds)
	OR EXISTS (
		SELECT 1
		FROM public.""DirectoryHierarchies"" hierarchy
		WHERE hierarchy.""DirectoryId"" = entity.""DirectoryId""
			AND hierarchy.""ParentId"" = ANY(:excludedDirectoryRootIds)))");
		}

		// Every check that depends on the user is skipped when request.User is null, and :userId
		// is then bound as null.
		if (request.User != null)
		{
			conditions.Add($"NOT EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" uae " +
			               $"WHERE uae.\"EntityId\" = entity.\"Id\" AND uae.\"UserId\" = :userId " +
			               $"AND uae.\"EntityType\" = {(int)EntityTypes.Document})");

			// A user counts as admin when either the request says so or the user is admin for
			// their own customer.
			var isNotAdminOnDisk = !request.IsAdmin && !request.User.IsAdmin(request.User.CustomerId);

			// A Like search limits results to the user's own or permitted documents even for
			// admins.
			if (isNotAdminOnDisk || !string.IsNullOrEmpty(request.Like))
			{
				ownerCondition.Add("entity.\"OwnerId\"=:userId");
			}

			// Non-admins do not see documents that sit directly in a Trash-type directory;
			// documents in subfolders of it are not caught by this check.
			if (isNotAdminOnDisk)
			{
				p.Add(":globalTrashType", (int)DirectoryType.Trash);
				conditions.Add("NOT EXISTS (SELECT 1 FROM public.\"DocumentDirectories\" d WHERE d.\"Id\" = entity.\"DirectoryId\" AND d.\"Type\" = :globalTrashType)");
			}

			// These access-right checks are ORed with ownership, so a non-admin sees a document
			// they own, one shared to them directly, or one whose directory they have rights on.
			var docCondition = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Document, @"entity.""Id""");
			var dirCondition = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Section, @"entity.""DirectoryId""");

			if (!string.IsNullOrEmpty(docCondition))
			{
				ownerCondition.Add(docCondition);
			}

			if (!string.IsNullOrEmpty(dirCondition))
			{
				ownerCondition.Add(dirCondition);
			}
		}

		p.Add(":type", EntityTypes.Document);
		p.Add(":userId", request?.User?.Id);

		if (request.Ids is { Length: > 0 })
		{
			p.Add(":ids", request.Ids);
			conditions.Add(@"entity.""Id"" = ANY(:ids)");
		}

		if (request.FileIds is { Length: > 0 })
		{
			// File ids are written into the SQL as text, and a document matches if any of its
			// current, original or preview file ids is in the set.
			var fileIds = string.Join(",", request.FileIds);
			conditions.Add($@"(entity.""FileId"" IN ({fileIds}) OR entity.""OriginalFileId"" IN ({fileIds}) OR entity.""PreviewFileId"" IN ({fileIds}))");
		}

		// Conditions in this list are ORed, so DirectoryType Favorites together with DirectoryId 7
		// returns favorites plus everything in directory 7.
		var or = new List<string>();

		if (request.DirectoryType != null)
		{
			// Only these four directory types add conditions; any other value has no effect here.
			switch (request.DirectoryType.Value)
			{
				case DirectoryType.Favorites:
					p.Add("DocumentType", (int)EntityTypes.Document);
					or.Add(@"entity.""Id"" IN (SELECT uf.""EntityId"" FROM public.""UserFavorites"" AS uf "
					       + @" WHERE uf.""UserId""=:userId AND uf.""Type""=:DocumentType)");
					break;
				// Shared documents ignore the ownership checks and instead require an entry in the
				// user's shared set and a different owner; ones the user hid stay out unless
				// IncludeHidden is set.
				case DirectoryType.Share:
					ownerCondition.Clear();
					if (request.User != null)
					{
						var ids = SqlHelper.GetSharedEntityIds(request.User, p);
						or.Add(@"(entity.""Id"" IN (" + ids + "))");
						conditions.Add(@"entity.""OwnerId"" <>:userId");
					}

					if (!request.IncludeHidden)
					{
						conditions.Add(
							"NOT EXISTS (SELECT 1 FROM public.\"UserHiddenEntities\" AS uhe WHERE uhe.\"UserId\" = :userId AND uhe.\"EntityId\" = entity.\"Id\" AND uhe.\"EntityType\" = :type)");
					}

					break;
				case DirectoryType.Recent:
					p.Add("DocumentType", (int)EntityTypes.Document);
					or.Add(@"entity.""Id"" IN (SELECT DISTINCT uf.""EntityId"" FROM public.""UserReads"" AS uf "
					       + @" WHERE uf.""UserId""=:userId AND uf.""Type""=:DocumentType)");
					break;
				// Archive lists only the user's own documents that carry rights or shares, again
				// replacing the ownership checks.
				case DirectoryType.Archive:
					ownerCondition.Clear();
					conditions.Add(@"entity.""OwnerId""=:userId AND (entity.""HasRights""=true OR entity.""HasShare""= true)");
					break;
			}
		}

		if (request.DirectoryIds is { Length: > 0 })
		{
			var directoryIds = string.Join(",", request.DirectoryIds);
			or.Add(@"entity.""DirectoryId"" IN (" + directoryIds + ")");
		}

		if (request.DirectoryId != null)
		{
			p.Add(":directoryId", request.DirectoryId);
			or.Add(@"entity.""DirectoryId"" = :directoryId");
		}

		if (or.FastAny())
		{
			conditions.Add("(" + SqlHelper.JoinWhere(or, " OR ") + ")");
		}

		p.Add(":accessModifier", FileAccessModifier.Show);

		if (request.Id != null)
		{
			p.Add(":id", request.Id);
			conditions.Add("entity.\"Id\" = :id");
		}


		if (!string.IsNullOrEmpty(request.Like))
		{
			// The term is wrapped in % and matched case-insensitively against name or description;
			// % and _ in the input keep their LIKE meaning.
			p.Add(":like", "%" + request.Like + "%");
			conditions.Add("(entity.\"Name\" ILike :like OR entity.\"Description\" ILike :like)");
		}

		if (!string.IsNullOrEmpty(request.Extension))
		{
			// An extension such as "pdf" becomes "%.pdf", a case-insensitive match on the end of
			// the name.
			p.Add("Extension", "%." + request.Extension);
			conditions.Add("(entity.\"Name\"  ILike :Extension)");
		}

		if (ownerCondition.FastAny())
		{
			conditions.Add("(" + string.Join(" OR ", ownerCondition) + ")");
		}

		if (!string.IsNullOrEmpty(request.MimeType))
		{
			p.Add(":MimeType", request.MimeType);
			// This filters on the access-filtered Files join, so documents whose file is above
			// Show never match a MIME type.
			conditions.Add("(f.\"MimeType\"=:MimeType)");
		}

		return conditions;
	}

	/// <summary>
	/// Short projection by ids: no favorite or read markers and no original MIME type. An empty
	/// list skips the query.
	/// </summary>
	public List<DocumentInfo> GetShort(List<long> ids)
	{
		if (!ids.FastAny())
		{
			return new List<DocumentInfo>(0);
		}

		var conditions = new List<string>(1);
		conditions.Add("doc.\"Id\" IN (" + string.Join(",", ids) + ")");
		var p = new { };
		return GetShortDocumentInfos(conditions, p);
	}

	/// <summary>
	/// All documents directly in one directory, not in its subdirectories.
	/// </summary>
	public List<DocumentInfo> GetShort(long directoryId)
	{
		var conditions = new List<string>(1);
		conditions.Add("doc.\"DirectoryId\"=:directoryId");
		var p = new { directoryId };
		return GetShortDocumentInfos(conditions, p);
	}

	/// <summary>
	/// Looks up documents in one directory by the hashes GetItemHash produces; an empty hash list
	/// returns an empty list without a query.
	/// </summary>
	public List<DocumentInfo> GetShort(List<string> hash, long directoryId)
	{
		if (!hash.FastAny())
		{
			return new List<DocumentInfo>(0);
		}

		var conditions = new List<string>(1);
		conditions.Add(@"doc.""DirectoryId""=:directoryId AND doc.""Hash"" = ANY(:hashes)");

		var p = new { directoryId, hashes = hash.ToArray() };
		return GetShortDocumentInfos(conditions, p);
	}

	public DocumentInfo GetShortById(long id)
	{
		var ids = new List<long> { id };
		return GetShort(ids).FirstOrDefault();
	}

	/// <summary>
	/// Shared SELECT for the short lookups. The conditions are ANDed into a WHERE clause, and p
	/// must supply every parameter they name.
	/// </summary>
	private List<DocumentInfo> GetShortDocumentInfos(List<string> condition, object p)
	{
		var sql = @"SELECT doc.""HasRights"",doc.""HasShare""  ,doc.""Id""  ,doc.""FileId"" ,doc.""Hash""  ,doc.""Name"" ,doc.""DirectoryId"" ,doc.""Timestamp"" "
		          + @", doc.""Date"" ,doc.""Description"",doc.""Status"" ,doc.""Type"" ,doc.""OriginalFileId"" ,doc.""PreviewFileId"", doc.""OfflineFileId""  "
		          + @", doc.""OwnerId"" ,f.""Size"" AS ""Size"",doc.""Size"" AS ""TotalSize"" ,f.""MimeType"" AS ""MimeType""  FROM public.""Documents"" AS doc  "
		          + @" LEFT JOIN public.""Files"" AS f  ON f.""Id"" = doc.""FileId"" " + SqlHelper.GetWhere(condition, " AND ") + ";";
		using (var connection = GetConnection())
		{
			var aggregation = connection.Query<DocumentInfo>(sql, p);
			return aggregation.ToList();
		}
	}

	/// <summary>
	/// Pages over all documents by Id and fills only Id and OwnerId. Offset and count are written
	/// into the SQL as text.
	/// </summary>
	public List<DocumentInfo> GetShort(long offset, long count)
	{
		var limit = $"LIMIT ({count}) OFFSET {offset}";
		var sql = @"SELECT doc.""Id"", doc.""OwnerId""  FROM public.""Documents"" AS doc  ORDER BY doc.""Id"" EVBERA " + limit + " ;";
		using (var connection = GetConnection())
		{
			var aggregation = connection.Query<DocumentInfo>(sql, commandType: CommandType.Text);
			return aggregation.ToList();
		}
	}

	/// <summary>
	/// Sets the HasShare flag on every listed document; an empty list does nothing.
	/// </summary>
	public void UpdateShare(List<long> ids, bool hasShare)
	{
		if (!ids.FastAny())
		{
			return;
		}

		var sql = @"UPDATE public.""Documents"" SET ""HasShare""=:hasShare WHERE ""Id"" IN (" + string.Join(",", ids) + ") ";
		using (var connection = GetConnection())
		{
			connection.Execute(sql, new { hasShare }, commandType: CommandType.Text);
		}
	}

	/// <summary>
	/// Sets the HasRights flag on every listed document, which the Archive filter reads; an empty
	/// list does nothing.
	/// </summary>
	public void MarkHasRights(List<long> ids, bool mark)
	{
		if (!ids.FastAny())
		{
			return;
		}

		var sql = @"UPDATE public.""Documents"" SET ""HasRights""=:mark WHERE ""Id"" IN (" + string.Join(",", ids) + ") ";
		using (var connection = GetConnection())
		{
			connection.Execute(sql, new { mark }, commandType: CommandType.Text);
		}
	}

	public void UpdateDocumentSize(long id, long size)
	{
		using var connection = GetConnection();
		var param = new { Id = id, Size = size };

		connection.Execute(@"UPDATE public.""Documents"" "
		                   + @" SET ""Size""=:Size "
		                   + @" WHERE ""Id""=:Id", param);
	}

	public void UpdatePreviewFileId(long id, long previewFileId)
	{
		var sql = @"UPDATE public.""Documents"" SET ""PreviewFileId""=:PreviewFileId WHERE ""Id"" = :Id; ";
		var param1 = new { Id = id, PreviewFileId = previewFileId };
		using var connection = GetConnection();
		connection.Execute(sql, param1);
	}

	/// <summary>
	/// Copies the preview linked to the document's current file into PreviewFileId. The result is
	/// null when the document is missing or when no link exists, and PostgreSQL raises an error if
	/// more than one link row matches.
	/// </summary>
	public long? ChangePreviewFileId(long fileId, long id)
	{
		var sql = @"UPDATE public.""Documents"" d SET ""PreviewFileId""=(SELECT pfd.""PreviewFileId"" FROM public.""FilePreviewLinks"" pfd WHERE pfd.""FileId"" = d.""FileId"" ) WHERE d.""Id"" = :Id RETURNING ""PreviewFileId""; ";
		var param1 = new { Id = id, FileId = fileId };
		using var connection = GetConnection();
		return connection.Query<long?>(sql, param1).FirstOrDefault();
	}

	public bool HasFilePreview(long fileId)
	{
		// True only when a link row exists that actually has a preview file.
		var sql = @"SELECT EXISTS (SELECT 1 FROM public.""FilePreviewLinks""  WHERE ""FileId"" = :FileId AND ""PreviewFileId"" IS NOT NULL);";
		var param1 = new { FileId = fileId };
		using var connection = GetConnection();
		return connection.Query<bool>(sql, param1).FirstOrDefault();
	}

	public void ChangeType(long id, DocumentType type)
	{
		using var connection = GetConnection();

		var param = new
		{
			Id = id,
			Type = (int)type
		};

		connection.Execute(@"UPDATE public.""Documents"" "
		                   + @" SET ""Type""=:Type "
		                   + @" WHERE ""Id""=:Id", param);
	}

	/// <summary>
	/// Returns document ids, not version rows; a document appears once for each matching version.
	/// </summary>
	public List<long> GetVersionsByFileIds(List<long> fileIds)
	{
		if (!fileIds.FastAny())
		{
			return new List<long>(0);
		}

		var sql =
			@"SELECT  dv.""DocumentId"" FROM public.""DocumentVersions"" AS dv  WHERE dv.""FileId"" IN (" +
			string.Join(",", fileIds) + ")";
		using (var connection = GetConnection())
		{
			return connection.Query<long>(sql, commandType: CommandType.Text).ToList();
		}
	}

	/// <summary>
	/// Returns all versions of the document, including revision-linked ones, in no set order. The
	/// inner join to Files drops versions whose file row is gone.
	/// </summary>
	public List<DocumentVersion> GetVersions(long docId)
	{
		using var connection = GetConnection();

		var sql =
			@"SELECT dv.""DocumentId"" AS ""Id"", dv.""FileId"", dv.""Number"", dv.""ChangesFileId"", f.""Size"", dv.""Timestamp"" AS Date, f.""OwnerId"", d.""FileId"" AS CurrentFileId, dv.""RevisionId"" "
			+ @" FROM public.""DocumentVersions"" AS dv "
			+ @"  INNER JOIN public.""Documents"" AS d "
			+ @" ON d.""Id"" = dv.""DocumentId"" "
			+ @"  INNER JOIN public.""Files"" AS f "
			+ @" ON f.""Id"" = dv.""FileId"" "
			+ @"  WHERE dv.""DocumentId""=:docId";
		return connection.Query<DocumentVersion>(sql, new { docId }).ToList();
	}

	/// <summary>
	/// Editor versions are those with no RevisionId. The first statement gives the total for paging
	/// and must be read before the page, which is sorted newest Number first.
	/// </summary>
	public List<DocumentVersion> GetEditorVersions(long docId, int offset, int count, out int totalCount)
	{
		using (var connection = GetConnection())
		{
			using (var qm = connection.QueryMultiple(
				       "SELECT COUNT(*) FROM public.\"DocumentVersions\" WHERE \"DocumentId\"=:docId AND \"RevisionId\" IS NULL; " +
				       "SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", dv.\"ChangesFileId\", f.\"Size\", dv.\"Timestamp\" AS Date, f.\"OwnerId\", d.\"FileId\" AS CurrentFileId, dv.\"RevisionId\" " +
				       "FROM public.\"DocumentVersions\" dv INNER JOIN public.\"Documents\" d ON d.\"Id\"=dv.\"DocumentId\" INNER JOIN public.\"Files\" f ON f.\"Id\"=dv.\"FileId\" " +
				       "WHERE dv.\"DocumentId\"=:docId AND dv.\"RevisionId\" IS NULL ORDER BY dv.\"Number\" DESC OFFSET :offset LIMIT :count",
				       new { docId, offset, count }))
			{
				totalCount = qm.ReadSingle<int>();
				return qm.Read<DocumentVersion>().ToList();
			}
		}
	}

	public DocumentVersion GetEditorVersion(long docId, long fileId)
	{
		using (var connection = GetConnection())
		{
			return connection.QuerySingleOrDefault<DocumentVersion>(
				"SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", dv.\"ChangesFileId\", f.\"Size\", dv.\"Timestamp\" AS Date, f.\"OwnerId\", d.\"FileId\" AS CurrentFileId, dv.\"RevisionId\" " +
				"FROM public.\"DocumentVersions\" dv INNER JOIN public.\"Documents\" d ON d.\"Id\"=dv.\"DocumentId\" INNER JOIN public.\"Files\" f ON f.\"Id\"=dv.\"FileId\" " +
				"WHERE dv.\"DocumentId\"=:docId AND dv.\"FileId\"=:fileId AND dv.\"RevisionId\" IS NULL", new { docId, fileId });
		}
	}

	/// <summary>
	/// Looks up the editor version numbered one below the given number, for example 5 gives 4. It
	/// returns null for number 1 or when that number is missing.
	/// </summary>
	public DocumentVersion GetPreviousEditorVersion(long docId, long number)
	{
		using (var connection = GetConnection())
		{
			return connection.QuerySingleOrDefault<DocumentVersion>(
				"SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", dv.\"ChangesFileId\", f.\"Size\", dv.\"Timestamp\" AS Date, f.\"OwnerId\", d.\"FileId\" AS CurrentFileId, dv.\"RevisionId\" " +
				"FROM public.\"DocumentVersions\" dv INNER JOIN public.\"Documents\" d ON d.\"Id\"=dv.\"DocumentId\" INNER JOIN public.\"Files\" f ON f.\"Id\"=dv.\"FileId\" " +
				"WHERE dv.\"DocumentId\"=:docId AND dv.\"RevisionId\" IS NULL AND dv.\"Number\"=:previousNumber", new { docId, previousNumber = number - 1 });
		}
	}

	/// <summary>
	/// Records a file as a version of a document once; the NOT EXISTS check makes a repeat call for
	/// the same pair do nothing.
	/// </summary>
	public void LinkVersion(long fileId, long docId, long? revisionId)
	{
		var param = new { fileId, docId, revisionId };

		using (var connection = GetConnection())
		using (var tr = connection.BeginTransaction())
		{
			// The lock is released at commit and serializes this numbering with TryCommitVersion
			// and DeleteOldVersions for the same document.
			connection.Execute("SELECT pg_advisory_xact_lock(:docId)", new { docId }, transaction: tr);

			// Editor versions get the next Number, for example existing 1, 2 and 3 give 4 and none
			// gives 1. Revision-linked versions get no Number, so they do not take part in editor
			// numbering.
			connection.Execute(
				"INSERT INTO public.\"DocumentVersions\" (\"DocumentId\",\"FileId\",\"RevisionId\",\"Number\") " +
				"SELECT :docId, :fileId, :revisionId, " +
				"CASE WHEN :revisionId IS NULL THEN COALESCE((SELECT MAX(dv.\"Number\") FROM public.\"DocumentVersions\" dv WHERE dv.\"DocumentId\"=:docId AND dv.\"RevisionId\" IS NULL), 0) + 1 ELSE NULL END " +
				"WHERE NOT EXISTS(SELECT 1 FROM public.\"DocumentVersions\" x WHERE x.\"DocumentId\"=:docId AND x.\"FileId\"=:fileId)", param, tr);
			tr.Commit();
		}
	}

	/// <summary>
	/// Makes newFileId the document's current file only if the current file is still
	/// expectedFileId. Callers treat false as a lost race or a missing document.
	/// </summary>
	public bool TryCommitVersion(long docId, long expectedFileId, long newFileId, long size, DateTime date)
	{
		using (var connection = GetConnection())
		using (var tr = connection.BeginTransaction())
		{
			var p = new { docId, expectedFileId, newFileId, size, date };

			connection.Execute("SELECT pg_advisory_xact_lock(:docId)", new { docId }, transaction: tr);

			// Committing clears PreviewFileId, since the old preview belongs to the replaced file.
			var updated = connection.Execute(
				"UPDATE public.\"Documents\" SET \"FileId\"=:newFileId, \"Size\"=:size, \"Timestamp\"=timezone('utc', now()), \"Date\"=:date, \"PreviewFileId\"=NULL " +
				"WHERE \"Id\"=:docId AND \"FileId\"=:expectedFileId", p, tr);

			// Zero rows means another writer changed FileId first; rolling back leaves the version
			// list untouched.
			if (updated != 1)
			{
				tr.Rollback();
				return false;
			}

			// MAX without GROUP BY always yields one row, so the insert runs even for the first
			// version and gives it Number 1.
			connection.Execute(
				"INSERT INTO public.\"DocumentVersions\" (\"DocumentId\",\"FileId\",\"RevisionId\",\"Number\") " +
				"SELECT :docId, :newFileId, NULL, COALESCE(MAX(\"Number\"), 0) + 1 FROM public.\"DocumentVersions\" WHERE \"DocumentId\"=:docId AND \"RevisionId\" IS NULL", p, tr);

			tr.Commit();
			return true;
		}
	}

	/// <summary>
	/// Attaches a changes file to an editor version only once; it returns false when the version is
	/// missing, revision-linked or already has one.
	/// </summary>
	public bool LinkChangesFile(long docId, long versionFileId, long changesFileId)
	{
		using (var connection = GetConnection())
		{
			var p = new { docId, versionFileId, changesFileId };
			var updated = connection.Execute(
				"UPDATE public.\"DocumentVersions\" SET \"ChangesFileId\"=:changesFileId WHERE \"DocumentId\"=:docId AND \"FileId\"=:versionFileId AND \"RevisionId\" IS NULL AND \"ChangesFileId\" IS NULL", p);
			return updated == 1;
		}
	}

	/// <summary>
	/// True when the file is either the stored version file or the changes file of one of the
	/// document's editor versions.
	/// </summary>
	public bool IsEditorHistoryFile(long docId, long fileId)
	{
		using (var connection = GetConnection())
		{
			return connection.ExecuteScalar<bool>(
				"SELECT EXISTS(SELECT 1 FROM public.\"DocumentVersions\" WHERE \"DocumentId\"=:docId AND \"RevisionId\" IS NULL " +
				"AND (\"FileId\"=:fileId OR \"ChangesFileId\"=:fileId))", new { docId, fileId });
		}
	}

	/// <summary>
	/// Only switches the document's current file pointer; it adds no version row and leaves the
	/// preview alone.
	/// </summary>
	public void ChangeVersion(long fileId, long docId)
	{
		using var connection = GetConnection();

		var param = new
		{
			Id = docId,
			FileId = fileId
		};

		connection.Execute(@"UPDATE public.""Documents"" "
		                   + @" SET ""FileId""=:fileId "
		                   + @" WHERE ""Id""=:Id", param);
	}

	/// <summary>
	/// Per-directory counts: the total of documents and the number of documents updated after the
	/// owner last read that directory, taken from the UserReads Timestamp.
	/// </summary>
	public List<Counters> GetCountGroup(GetDocument request)
	{
		ArgumentNullException.ThrowIfNull(request);

		var p = new DynamicParameters();
		var conditions = new List<string>();
		p.Add(":dirType", (int)EntityTypes.Section);

		if (request.DirectoryIds.FastAny())
		{
			conditions.Add("d.\"Id\" IN (" + string.Join(",", request.DirectoryIds) + ")");
		}

		if (request.OwnerId != null)
		{
			p.Add(":ownerId", request.OwnerId);
			conditions.Add("entity.\"OwnerId\" = :ownerId");
		}
		else
		{
			// With no owner, -1 is bound so the parameter is never null.
			p.Add(":ownerId", -1);
		}

		p.Add(":accessModifier", FileAccessModifier.Show);

		if (request.Id != null)
		{
			p.Add(":id", request.Id);
			conditions.Add("entity.\"Id\" = :id");
		}

		// Unlike GetCondition this uses case-sensitive LIKE.
		if (!string.IsNullOrEmpty(request.Like))
		{
			p.Add(":like", "%" + request.Like + "%");
			conditions.Add("(entity.\"Name\" LIKE :like " + "OR entity.\"Description\" LIKE :like)");
		}

		using (var connection = GetConnection())
		{
			// Conditions on entity sit in WHERE, so once any is set, directories with no matching
			// document drop out of the LEFT JOIN result.
			var sql = string.Format(CultureInfo.InvariantCulture, "SELECT COUNT(DISTINCT entity.\"Id\") as TotalCount,d.\"Id\", COUNT(DISTINCT entity2.\"Id\") "
			                                                      + "FROM public.\"DocumentDirectories\" AS d "
			                                                      + " LEFT JOIN public.\"Documents\" AS entity "
			                                                      + " ON entity.\"DirectoryId\" = d.\"Id\" "
			                                                      + " LEFT JOIN public.\"UserReads\" AS ur "
			                                                      + " ON ur.\"EntityId\" = d.\"Id\" AND ur.\"Type\"=:dirType "
			                                                      + " AND ur.\"UserId\"=:ownerId" + @"
			 LEFT JOIN public.""Documents"" AS entity2 
			 ON entity2.""DirectoryId"" = d.""Id"" AND entity2.""Timestamp"">ur.""Timestamp"" 
			 {0} GROUP BY d.""Id""", SqlHelper.GetWhere(conditions, " AND "));

			var aggregation = connection.Query<Counters>(sql, p);
			return aggregation.ToList();
		}
	}

	public long Count(GetDocument request)
	{
		return Count(request, false);
	}

	public long CountSearch(GetDocument request)
	{
		return Count(request, true);
	}

	/// <summary>
	/// Counts with the same conditions as Get or Search. It still needs the Files join because the
	/// MimeType condition refers to f, and the prefix must precede the SELECT.
	/// </summary>
	private long Count(GetDocument request, bool applyMyDocumentsOwnerRestriction)
	{
		var p = new DynamicParameters();
		var conditions = GetCondition(request, p, applyMyDocumentsOwnerRestriction, out var queryPrefix);
		var sql = queryPrefix
		          + @"SELECT COUNT(entity.""Id"")   FROM public.""Documents"" AS entity "
		          + @"  LEFT JOIN public.""Files"" f  ON f.""Id"" = entity.""FileId"" AND (f.""AccessModifier"" <= :accessModifier) "
		          + @"{0}";

		using (var connection = GetConnection())
		{
			var sql1 = string.Format(CultureInfo.InvariantCulture, sql, SqlHelper.GetWhere(conditions, " AND "));
			var elements = connection.Query<long>(sql1, p);
			// COUNT always returns a single row, so First does not throw.
			return elements.First();
		}
	}

	public bool IsExistsInDirectory(long directoryId, string name)
	{
		return GetIdByName(directoryId, name).HasValue;
	}

	/// <summary>
	/// Finds a document by recomputing its hash. A link saved under name N is hashed from "Link N",
	/// so it is found only when name already carries that prefix.
	/// </summary>
	public long? GetIdByName(long directoryId, string name)
	{
		var hash = GetItemHash(directoryId, name);

		using var connection = GetConnection();
		var sql = @"SELECT ""Id"" FROM public.""Documents""  where (""DirectoryId""=:directoryId AND ""Hash""=:hash) LIMIT (1)";
		return connection.ExecuteScalar<long?>(sql, new { directoryId, hash });
	}

	/// <summary>
	/// Checks current, original, preview and offline file columns and then version rows. Without an
	/// ORDER BY, LIMIT 1 returns any one match when several documents use the file.
	/// </summary>
	public long? GetDocumentIdByFileId(long fileId)
	{
		using var connection = GetConnection();
		var sql = "SELECT \"DocumentId\" FROM (" +
		          "SELECT d.\"Id\" AS \"DocumentId\" FROM public.\"Documents\" d " +
		          "WHERE d.\"FileId\" = :fileId OR d.\"OriginalFileId\" = :fileId OR d.\"PreviewFileId\" = :fileId OR d.\"OfflineFileId\" = :fileId " +
		          "UNION ALL " +
		          "SELECT dv.\"DocumentId\" FROM public.\"DocumentVersions\" dv WHERE dv.\"FileId\" = :fileId" +
		          ") AS result LIMIT 1";
		return connection.ExecuteScalar<long?>(sql, new { fileId });
	}

	public Dictionary<long, long?> GetDocumentIdsByFileIds(List<long> fileIds)
	{
		if (fileIds == null || fileIds.Count == 0)
		{
			return new Dictionary<long, long?>();
		}

		using var connection = GetConnection();
		// DISTINCT ON keeps one row per file, and ORDER BY Priority makes the lowest priority win.
		// For example, file 10 used as FileId of document 3 and as preview of document 8 maps to
		// 3; ties within one priority are arbitrary.
		var sql = @"
			SELECT DISTINCT ON (t.""FileId"") t.""FileId"", t.""DocumentId""
			FROM
			(
				SELECT d.""FileId"" AS ""FileId"", d.""Id"" AS ""DocumentId"", 1 AS ""Priority""
				FROM public.""Documents"" d
				WHERE d.""FileId"" = ANY(:fileIds)
				UNION ALL
				SELECT d.""OriginalFileId"" AS ""FileId"", d.""Id"" AS ""DocumentId"", 2 AS ""Priority""
				FROM public.""Documents"" d
				WHERE d.""OriginalFileId"" = ANY(:fileIds)
				UNION ALL
				SELECT d.""PreviewFileId"" AS ""FileId"", d.""Id"" AS ""DocumentId"", 3 AS ""Priority""
				FROM public.""Documents"" d
				WHERE d.""PreviewFileId"" = ANY(:fileIds)
				UNION ALL
				SELECT d.""OfflineFileId"" AS ""FileId"", d.""Id"" AS ""DocumentId"", 4 AS ""Priority""
				FROM public.""Documents"" d
				WHERE d.""OfflineFileId"" = ANY(:fileIds)
				UNION ALL
				SELECT dv.""FileId"" AS ""FileId"", dv.""DocumentId"" AS ""DocumentId"", 5 AS ""Priority""
				FROM public.""DocumentVersions"" dv
				WHERE dv.""FileId"" = ANY(:fileIds)
			) t
			WHERE t.""FileId"" IS NOT NULL
			ORDER BY t.""FileId"", t.""Priority"";";
		var rows = connection.Query<(long FileId, long DocumentId)>(sql, new { fileIds = fileIds.ToArray() }, commandType: CommandType.Text).ToList();
		// Files with no document are absent from the dictionary rather than mapped to null.
		var result = new Dictionary<long, long?>();

		foreach (var row in rows)
		{
			if (row.FileId > 0)
			{
				result[row.FileId] = row.DocumentId;
			}
		}

		return result;
	}

	/// <summary>
	/// Removes version rows for the files, then the preview files listed for them in
	/// FilePreviewLinks, then the links themselves. Returns true when any statement
	/// affected a row; an empty list returns false.
	/// </summary>
	public bool DeleteVersions(List<long> fileIds)
	{
		if (!fileIds.FastAny())
		{
			return false;
		}

		var joinIds = string.Join(",", fileIds);
		// The Files delete must run before the FilePreviewLinks delete, because its subquery reads
		// the links that the next statement removes.
		var sql = @"DELETE FROM public.""DocumentVersions"" WHERE ""FileId"" IN (" + joinIds + "); "
		          + "DELETE FROM public.\"Files\" WHERE \"Id\" IN (SELECT \"PreviewFileId\" FROM public.\"FilePreviewLinks\" WHERE \"FileId\" IN (" + joinIds + ")); DELETE FROM public.\"FilePreviewLinks\" WHERE \"FileId\" IN (" + joinIds + "); ";

		using (var connection = GetConnection())
		{
			return connection.Execute(sql, null) > 0;
		}
	}

	/// <summary>
	/// Runs the same preview cleanup for the files of the document and its versions, then deletes the
	/// document and its versions.
	/// </summary>
	public bool Delete(long id)
	{
		using var connection = GetConnection();
		// The file set covers the document's current file and all its version files, including
		// revision-linked ones.
		var files = @"(SELECT ""FileId"" FROM public.""Documents"" WHERE ""Id"" = :id UNION SELECT ""FileId"" FROM public.""DocumentVersions"" WHERE ""DocumentId"" = :id)";
		// As in DeleteVersions, previews go before the links that point to them. The document's
		// own Files rows are not deleted.
		var sql = @"DELETE FROM public.""Files"" WHERE ""Id"" IN (SELECT ""PreviewFileId"" FROM public.""FilePreviewLinks"" WHERE ""FileId"" IN " + files + "); "
		          + @"DELETE FROM public.""FilePreviewLinks"" WHERE ""FileId"" IN " + files + "; "
		          + @"DELETE FROM public.""Documents"" WHERE ""Id"" =:id; "
		          + @"DELETE FROM public.""DocumentVersions"" WHERE ""DocumentId"" = :id; ";

		return connection.Execute(sql, new { id }) > 0;
	}

	/// <summary>
	/// Reassigns every listed document to ownerId; an empty list does nothing.
	/// </summary>
	public void ChangeOwner(List<long> ids, long ownerId)
	{
		if (!ids.FastAny())
		{
			return;
		}

		var sql = @"UPDATE public.""Documents"" SET ""OwnerId""=:ownerId WHERE ""Id"" IN (" + string.Join(",", ids) + ")";
		using (var connection = GetConnection())
		{
			connection.Query(sql, new { ownerId }, commandType: CommandType.Text);
		}
	}

	/// <summary>
	/// Counts documents whose owner belongs to the customer and whose Timestamp falls in the
	/// half-open range from to to; a null to leaves the range open at the end.
	/// </summary>
	public int GetDocumentsCount(int customerId, DateTime from, DateTime? to)
	{
		var conditions = new List<string>();
		conditions.Add("u.\"CustomerId\" = :customerId");
		conditions.Add("d.\"Timestamp\" >= :from");

		if (to.HasValue)
		{
			conditions.Add("d.\"Timestamp\" < :to");
		}

		var sql = @"SELECT COUNT(*) FROM public.""Documents"" d  " + @"JOIN public.""Users"" u ON d.""OwnerId"" = u.""Id""  " + SqlHelper.GetWhere(conditions, " AND ");

		using (var connection = GetConnection())
		{
			return connection.ExecuteScalar<int>(sql, new { customerId, from, to });
		}
	}

	/// <summary>
	/// Same range counting as GetDocumentsCount, applied to Files by their owner's customer.
	/// </summary>
	public int GetFilesCount(int customerId, DateTime from, DateTime? to)
	{
		var conditions = new List<string>();
		conditions.Add("u.\"CustomerId\" = :customerId");
		conditions.Add("f.\"Timestamp\" >= :from");

		if (to.HasValue)
		{
			conditions.Add("f.\"Timestamp\" < :to");
		}

		var sql = @"SELECT COUNT(*) FROM public.""Files"" f  " + @"JOIN public.""Users"" u  ON f.""OwnerId"" = u.""Id""  " + SqlHelper.GetWhere(conditions, " AND ");

		using (var connection = GetConnection())
		{
			return connection.ExecuteScalar<int>(sql, new { customerId, from, to });
		}
	}

	/// <summary>
	/// Prunes editor versions to the newest limit and returns the deleted rows, so the caller can
	/// act on their files. Revision-linked versions are never touched.
	/// </summary>
	public ICollection<DocumentVersion> DeleteOldVersions(long docId, int limit = 99)
	{
		using (var connection = GetConnection())
		using (var tr = connection.BeginTransaction())
		{
			// The advisory lock and the row lock together keep LinkVersion, TryCommitVersion and
			// other writers to this document from changing numbers or FileId during pruning.
			connection.Execute("SELECT pg_advisory_xact_lock(:DocId)", new { DocId = docId }, tr);
			connection.Execute("SELECT 1 FROM \"Documents\" WHERE \"Id\"=:DocId FOR UPDATE", new { DocId = docId }, tr);

			// Ordering puts the current file's version first and then Number descending, so OFFSET
			// skips the kept versions. With limit 99 and 120 editor versions, 21 are deleted, and
			// the current file's version is never among them.
			const string sql = @"DELETE FROM ""DocumentVersions"" dv
USING (SELECT dv.""DocumentId"", dv.""FileId"", dv.""Timestamp"", d.""FileId"" AS ""CurrentFileId""
    FROM ""DocumentVersions"" dv
    INNER JOIN ""Documents"" d ON d.""Id"" = dv.""DocumentId""
    WHERE dv.""DocumentId"" = :DocId
      AND dv.""RevisionId"" IS NULL
    ORDER BY (dv.""FileId"" = d.""FileId"") DESC, dv.""Number"" DESC
    OFFSET :Limit) old
WHERE dv.""DocumentId"" = old.""DocumentId""
  AND dv.""FileId"" = old.""FileId""
  AND dv.""Timestamp"" = old.""Timestamp""
  AND dv.""FileId"" <> old.""CurrentFileId""
RETURNING dv.""DocumentId"", dv.""FileId"", dv.""ChangesFileId"", dv.""Number"", dv.""Timestamp"";";
			var dbResult = connection.Query<DocumentVersion>(sql, new { DocId = docId, Limit = limit }, tr).ToList();

			tr.Commit();
			return dbResult;
		}
	}
}
