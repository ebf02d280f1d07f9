/*
 * Reads and writes document rows, their version history and file-preview links in PostgreSQL
 * through Dapper, opening a connection per call through the base class. Search and count requests
 * share one filter builder, GetCondition, which turns a GetDocument request into SQL fragments
 * plus a DynamicParameters bag. The callers splice those fragments into a {0} slot of their query
 * with string.Format. Version methods that number or delete history rows take a transaction-scoped
 * advisory lock keyed by the document id. As a result LinkVersion, TryCommitVersion and the
 * version deletes run one at a time per document. Names are found through a hash of directory id
 * and name that Save stores and the lookups recompute.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.ProhibitingPolicies;
using Storage.Server.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Storage.Dal.Postgre.Impl.Files
{
	public sealed partial class DocumentRepository : RepositoryBase, IDocumentRepository
	{
		/// <summary>
		/// The v e r s i o n_ i n_ e d i t_ s e s s i o n_ c o n d i t i o n.
		/// </summary>
		private const string VersionInEditSessionCondition =
			"EXISTS (SELECT 1 FROM public.\"DocumentMonitoringSessions\" AS s " +
			"WHERE s.\"DocumentId\" = :docId AND s.\"EditSaved\" = false " +
			"AND (s.\"LastVersionId\" = dv.\"FileId\" " +
			"OR s.\"LastVersionId\" IN (SELECT r.\"FileId\" FROM public.\"DocumentVersions\" AS r " +
			"WHERE r.\"DocumentId\" = :docId AND r.\"RevisionId\" = dv.\"FileId\"))) ";

		/// <summary>
		/// The deleted version columns.
		/// </summary>
		private const string DeletedVersionColumns =
			"dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"ChangesFileId\", dv.\"Number\", dv.\"RevisionId\";";

		/// <summary>
		/// Passes the provider and the connection name ConstsRepositories.StorageServerConnection
		/// to the base class, whose GetConnection and GetConnectionAsync open every connection used
		/// below.
		/// </summary>
		public DocumentRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
			ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Inserts documents whose Id is 0 and updates the others, one statement per item. The new
		/// Id and any computed Hash are written back into the passed objects.
		/// </summary>
		public List<DocumentInfo> Save(List<DocumentInfo> documentInfoCollection, bool isTemporary = false)
		{
			ArgumentNullException.ThrowIfNull(documentInfoCollection);

			// One connection serves every item and no transaction is used, so a failure part way
			// leaves the earlier items saved with their Ids already set.
			using (var cnn = GetConnection())
			{
				foreach (var documentInfo in documentInfoCollection)
				{
					var name = documentInfo.Name;
					var directoryId = documentInfo.DirectoryId;
					// A Hash that is already set is kept as is, even when Name or DirectoryId
					// changed. GetIdByName and the insert's duplicate check look rows up by this
					// value.
					if (string.IsNullOrEmpty(documentInfo.Hash))
					{
						documentInfo.Hash = GetItemHash(directoryId, name);
					}

					// Id 0 marks a new document. Any other value is updated by Id, and no row is
					// created if that Id does not exist.
					if (documentInfo.Id == 0)
					{
						// The insert is skipped when a row with the same Hash and DirectoryId
						// exists, and the following SELECT then returns that row's Id. So saving
						// 'a.txt' twice into directory 7, each time with Id 0, gives the second
						// object the first row's Id instead of a new row or an error. A missing
						// Date becomes the current UTC time, and a missing OriginalFileId falls
						// back to FileId.
						documentInfo.Id = cnn.ExecuteScalar<long>(
							@"INSERT INTO public.""Documents"" (""FileId"" ,""Name"",""Hash"" ,""DirectoryId"" ,""Date"" ,""Description"" ,""Status"" ,""Type"" ,""OriginalFileId"" ,""PreviewFileId"",""OfflineFileId"",""OwnerId"",""SourceDirectoryId"")  SELECT  :FileId ,:Name, :Hash ,:DirectoryId ,:Date ,:Description ,:Status ,:Type ,:OriginalFileId,:PreviewFileId ,:OfflineFileId,:OwnerId,:SourceDirectoryId WHERE Not exists(SELECT ""Id"" FROM public.""Documents"" d  WHERE d.""Hash""=:Hash AND ""DirectoryId""=:DirectoryId); SELECT ""Id"" FROM public.""Documents"" AS d  WHERE  d.""Hash""=:Hash AND ""DirectoryId""=:DirectoryId",
							new
							{
								documentInfo.Id,
								documentInfo.Hash,
								documentInfo.Description,
								documentInfo.Name,
								documentInfo.FileId,
								Date = documentInfo.Date != null ? documentInfo.Date.GetValueOrDefault() : DateTime.UtcNow,
								DirectoryId = directoryId,
								Status = documentInfo.Status,
								Type = (int)documentInfo.Type,
								OriginalFileId = documentInfo.OriginalFileId ?? documentInfo.FileId,
								documentInfo.PreviewFileId,
								documentInfo.OfflineFileId,
								documentInfo.OwnerId,
								documentInfo.SourceDirectoryId
							},
							commandType: CommandType.Text);
					}
					else
					{
						// Rewrites every mapped column of the row, and Timestamp is taken from the
						// server's UTC clock rather than from the object.
						cnn.Execute(
							@"UPDATE public.""Documents""  SET ""FileId"" = :FileId ,""Name"" = :Name,""Hash""=:Hash ,""DirectoryId"" = :DirectoryId	 ,""Timestamp"" = timezone('utc', now()) ,""Description"" = :Description ,""Status"" = :Status ,""Type"" = :Type ,""OriginalFileId""=:OriginalFileId ,""PreviewFileId""=:PreviewFileId,""OfflineFileId""=:OfflineFileId,""OwnerId""=:OwnerId,""SourceDirectoryId""=:SourceDirectoryId WHERE ""Id""=:Id", new
							{
								documentInfo.Id,
								documentInfo.Hash,
								documentInfo.Description,
								documentInfo.Name,
								documentInfo.FileId,
								Date = documentInfo.Date != null ? documentInfo.Date.GetValueOrDefault() : DateTime.UtcNow,
								DirectoryId = directoryId,
								Status = documentInfo.Status,
								Type = (int)documentInfo.Type,
								OriginalFileId = documentInfo.OriginalFileId ?? documentInfo.FileId,
								documentInfo.PreviewFileId,
								documentInfo.OfflineFileId,
								documentInfo.OwnerId,
								documentInfo.SourceDirectoryId
							});
					}
				}
			}

			// Returns the same list instance, now carrying database Ids for inserted items.
			return documentInfoCollection;
		}

		/// <summary>
		/// Builds the lookup key from directory id and exact name and passes it to
		/// StringHelper.GetSha1Hash. For example, directory 42 and 'Report.docx' give the input
		/// text '42_Report.docx', while 'report.docx' gives a different input text.
		/// </summary>
		private static string GetItemHash(long itemDirectoryId, string name)
		{
			var itemHash = $"{itemDirectoryId}_{name}";
			var itemHashSha = StringHelper.GetSha1Hash(itemHash);

			return itemHashSha;
		}

		/// <summary>
		/// Single-id form of GetUserReads; returns null when no document has that id.
		/// </summary>
		public DocumentInfo GetUserReads(long userId, long id)
		{
			return this.GetUserReads(userId, new List<long> { id }).FirstOrDefault();
		}

		/// <summary>
		/// Returns the documents with this user's favourite and read markers for documents; an empty
		/// id list returns an empty list without a query.
		/// </summary>
		public List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids)
		{
			// Materialises the sequence once so it is not enumerated twice; an array is used as it
			// is.
			var list = ids as long[] ?? ids.ToArray();
			if (!list.FastAny())
			{
				return new List<DocumentInfo>();
			}

			// The ids are longs, so their text can be written straight into the IN list; for
			// example, 3 and 9 become 'IN (3,9)'.
			var idsArray = list.Select(x => x.ToString()).ToList();

			var joinedIds = string.Join(",", idsArray);
			// Favorite and Read carry the Id of the user's marker row, or null when there is none,
			// and both joins are limited to the document entity type and this user. Size is the
			// current file's size, while TotalSize is the document's own Size column. Unlike the
			// search query, the Files join here has no AccessModifier filter.
			var sql =
				"SELECT doc.\"HasRights\",doc.\"HasShare\" " +
				",doc.\"Id\" " +
				",doc.\"FileId\"" +
				",doc.\"Hash\" " +
				",doc.\"Name\" " +
				",doc.\"DirectoryId\" " +
				",doc.\"Timestamp\" " +
				",doc.\"Date\" " +
				",doc.\"Description\" " +
				",doc.\"Status\" " +
				",doc.\"Type\" " +
				",doc.\"OriginalFileId\" " +
				",doc.\"PreviewFileId\"," +
				" doc.\"OfflineFileId\" " +
				",uf.\"Id\" as Favorite " +
				",ur.\"Id\" as \"Read\" " +
				",f.\"Size\" as \"Size\"" +
				",doc.\"Size\" as \"TotalSize\"," +
				" doc.\"OwnerId\" " +
				",f.\"MimeType\" as \"MimeType\" " +
				",\"of\".\"MimeType\" as \"OriginalMimeType\" " +
				"FROM public.\"Documents\" AS doc " +
				"   " +
				"LEFT JOIN public.\"Files\" AS f " +
				" ON f.\"Id\"=doc.\"FileId\"  " +
				"LEFT JOIN public.\"UserFavorites\" AS uf " +
				" ON uf.\"EntityId\" = doc.\"Id\" AND uf.\"Type\" = :type AND uf.\"UserId\" = :userId " +
				"LEFT JOIN public.\"Files\" AS \"of\"   " +
				"ON \"of\".\"Id\"=doc.\"OriginalFileId\"  " +
				"LEFT JOIN public.\"UserReads\" AS ur ON ur.\"EntityId\" = doc.\"Id\" AND ur.\"Type\" = :type AND ur.\"UserId\" = :userId " +
				" WHERE doc.\"Id\" IN (" + joinedIds + ")";

			using (var connection = GetConnection())
			{
				var documents = connection.Query<DocumentInfo>(
					sql, new
					{
						type = (int)EntityTypes.Document,
						userId
					}).ToList();
				return documents;
			}
		}

		/// <summary>
		/// Asynchronous entry to the shared search in GetLocal.
		/// </summary>
		public async Task<IEnumerable<DocumentInfo>> GetDocuments(GetDocument request)
		{
			return await this.GetLocal(request).ConfigureAwait(false);
		}

		/// <summary>
		/// Synchronous form of GetDocuments that blocks on the task's Result, so a database error
		/// arrives wrapped in an AggregateException.
		/// </summary>
		public List<DocumentInfo> Search(GetDocument request)
		{
			return this.GetLocal(request).Result.ToList();
		}

		/// <summary>
		/// Runs a paged document search. It picks ORDER BY and LIMIT from the request, asks
		/// GetCondition for filter fragments and parameters, then fills the {0} slot with the
		/// AND-joined WHERE clause.
		/// </summary>
		private async Task<IEnumerable<DocumentInfo>> GetLocal(GetDocument request)
		{
			ArgumentNullException.ThrowIfNull(request);

			// Missing paging values default to the first 1000 rows.
			var offset = request.Offset ?? 0;
			var size = request.Size ?? 1000;

			string limit;
			// groupBy holds the ORDER BY expression; the default is Date, newest first.
			var groupBy = "entity.\"Date\"";
			var order = "DESC";

			// group1 is true for a creation-date filter with no explicit sort, for example
			// CreatedFrom set and SortField empty. Results are then ordered by Date and Id
			// ascending, with Id breaking ties between equal dates. GetCondition is also told it
			// may use the lower-case file-type filter.
			var group1=request.CreatedFrom.HasValue && string.IsNullOrEmpty(request.SortField) &&  !request.SortOrder.HasValue;
			if (group1)
			{
				groupBy = "entity.\"Date\" , entity.\"Id\"";
			}

			if (group1 )
			{
				order = "";
			}

			// SortOrder 0 selects ascending order; any other value, or none, keeps DESC unless
			// group1 already cleared it.
			if (request.SortOrder != null && request.SortOrder.Value == 0)
			{
				order = "";
			}

			var join = string.Empty;
			// SortField must be the exact name of a DocumentSortField member, because Enum.Parse
			// is case-sensitive here and throws ArgumentException for any other text. A member
			// without a case below keeps the Date ordering.
			if (!string.IsNullOrEmpty(request.SortField))
			{
				switch ((DocumentSortField)System.Enum.Parse(typeof(DocumentSortField), request.SortField))
				{
					// Sorting by owner name needs the Users and Contacts joins. Documents without
					// an owner or contact get NULL names, which PostgreSQL puts first in DESC
					// order and last in ascending order.
					case DocumentSortField.OwnerName:
						join =
							" LEFT JOIN public.\"Users\" u " +
							" on u.\"Id\"=entity.\"OwnerId\" " +
							" LEFT JOIN public.\"Contacts\" c " +
							"   on c.\"Id\"=u.\"ContactId\" ";
						groupBy = "c.\"FirstName\", c.\"Surname\"";
						break;
					case DocumentSortField.Timestamp:
						groupBy = "entity.\"Timestamp\"";
						break;
					case DocumentSortField.Date:
						groupBy = "entity.\"Date\"";
						break;
					case DocumentSortField.Id:
						groupBy = "entity.\"Id\"";
						break;
					case DocumentSortField.Name:
						groupBy = "entity.\"Name\"";
						break;
					case DocumentSortField.Size:
						groupBy = "entity.\"Size\"";
						break;

					// Type sorting uses the joined file's MIME type, not the document's Type
					// column.
					case DocumentSortField.Type:
						groupBy = "f.\"MimeType\"";
						break;
				}
			}

			// Example: offset 0 and size 50 give ' LIMIT(50)', while offset 100 gives ' LIMIT(50)
			// OFFSET 100'.
			if (offset == 0)
			{
				limit = $" LIMIT({size})";
			}
			else
			{
				limit = $" LIMIT({size}) OFFSET {offset}";
			}

			// GetCondition and the query share one parameter bag, and the accessModifier, type and
			// userId names used by the joins below are bound inside GetCondition. GetCondition
			// must therefore run before the query executes.
			var p = new DynamicParameters();
			var condition = GetCondition(
				request,
				p,
				out var queryPrefix,
				optimizeFileTypeFilter: request.SortField == "Id" || group1);
			// queryPrefix, which GetCondition sets to an empty string, is prepended. The Files
			// join keeps only files whose AccessModifier is at most Public, so a more restricted
			// current file leaves Size and MimeType null while the document still appears, unless
			// a MimeType or file-type filter tests f. {0} must stay the only format placeholder in
			// this text.
			var query = queryPrefix + "SELECT entity.\"HasRights\",entity.\"HasShare\" " +
						",entity.\"Id\" " +
						",entity.\"FileId\"," +
						"entity.\"Hash\" " +
						",entity.\"Name\" " +
						",entity.\"DirectoryId\" " +
						",entity.\"Timestamp\" " +
						",entity.\"Date\" " +
						",entity.\"Description\" " +
						",entity.\"Status\" " +
						",entity.\"Type\" " +
						",entity.\"OriginalFileId\" " +
						",entity.\"PreviewFileId\"," +
						" entity.\"OfflineFileId\",entity.\"OwnerId\" " +
						" , uf.\"Id\" AS Favorite " +
						",ur.\"Id\" AS \"Read\" " +
						",f.\"Size\" AS \"Size\"," +
						"entity.\"Size\" AS \"TotalSize\" " +
						",f.\"MimeType\" AS \"MimeType\" " +
						",\"of\".\"MimeType\" as \"OriginalMimeType\" " +
						" FROM public.\"Documents\" AS entity " +
						" LEFT JOIN public.\"Files\" f " +
						" ON f.\"Id\"= entity.\"FileId\" AND (f.\"AccessModifier\" <= :accessModifier) LEFT JOIN public.\"UserFavorites\" uf " +
						" ON uf.\"EntityId\" = entity.\"Id\" AND uf.\"Type\" = :type and uf.\"UserId\"=:userId " +
						"  LEFT JOIN public.\"Files\" \"of\" " +
						"on \"of\".\"Id\"=entity.\"OriginalFileId\"  " + join +
						" " +
						" LEFT JOIN public.\"UserReads\" ur " +
						" ON ur.\"EntityId\" = entity.\"Id\" AND ur.\"Type\" = :type AND ur.\"UserId\" = :userId " +
						" {0}" +
						$" ORDER BY {groupBy} {order} " +
						limit;

			// The using declaration keeps the connection open until the awaited query has
			// finished.
			using var connection = await GetConnectionAsync().ConfigureAwait(false);
			var where = SqlHelper.GetWhere(condition, " AND ");
			// The WHERE text is a Format argument rather than part of the format string, so braces
			// inside conditions are not parsed.
			var fullQuery = string.Format(CultureInfo.InvariantCulture, query, where);

			return await connection.QueryAsync<DocumentInfo>(
				fullQuery,
				p,
				commandType: CommandType.Text).ConfigureAwait(false);
		}

		/// <summary>
		/// Builds the filter list for searches and counts and binds every value it needs in p. Each
		/// entry of condition is ANDed. Entries of directories form one OR group meaning 'in any of
		/// these places', and entries of rights form one OR group meaning 'visible through any of
		/// these'. Fragments use the alias entity for Documents and f for the joined current file,
		/// so callers must provide both.
		/// </summary>
		private static List<string> GetCondition(
			GetDocument request,
			DynamicParameters p,
			out string queryPrefix,
			bool optimizeFileTypeFilter = false)
		{
			var condition = new List<string>();
			var rights = new List<string>();
			// Always empty; callers prepend it to their SELECT.
			queryPrefix = string.Empty;
			p.Add(":type",
				(int)EntityTypes.Document);
			// Without a User, :userId is NULL, so every owner, favourite, read or hidden test
			// against it evaluates to unknown and matches no row.
			p.Add(":userId", request.User?.Id);
			if (request.Ids?.Length > 0)
			{
				p.Add(":ids", request.Ids);
				condition.Add("entity.\"Id\" = ANY(:ids)");
			}

			// FileIds are written inline and match a document through its current, original or
			// preview file. For example, FileIds [5] finds documents whose FileId, OriginalFileId
			// or PreviewFileId is 5; OfflineFileId is not tested.
			if (request.FileIds?.Length > 0)
			{
				var joinedIds = string.Join(",", request.FileIds);
				condition.Add(
					$"(entity.\"FileId\" IN ({joinedIds}) OR entity.\"OriginalFileId\" IN ({joinedIds}) OR entity.\"PreviewFileId\" IN ({joinedIds}))");
			}

			var directories = new List<string>();
			if (request.DirectoryType.HasValue)
			{
				switch (request.DirectoryType.Value)
				{
					// Favourites: documents the user has a favourite marker on, added as a
					// directories alternative.
					case DirectoryType.Favorites:
						p.Add("DocumentType",
							(int)EntityTypes.Document);
						directories.Add(
							"entity.\"Id\" IN (SELECT uf.\"EntityId\" FROM public.\"UserFavorites\" AS uf " +
							" WHERE uf.\"UserId\"=:userId AND uf.\"Type\"=:DocumentType)");
						break;
					// Shared needs a User: the document ids come from
					// SqlHelper.GetSharedEntityIds, and the user's own documents are excluded.
					// Documents the user hid are dropped unless IncludeHidden is set. Without a
					// User, only the hidden test is added.
					case DirectoryType.Shared:
						rights.Clear();
						if (request.User != null)
						{
							var ids = SqlHelper.GetSharedEntityIds(request.User, p, request.RequireReadAccess);
							directories.Add(
								$"(entity.\"Id\" IN ({ids}))");
							condition.Add(
								"entity.\"OwnerId\" <>:userId");
						}

						if (!request.IncludeHidden)
						{
							condition.Add(
								"NOT EXISTS (SELECT 1 FROM public.\"UserHiddenEntities\" AS uhe WHERE uhe.\"UserId\" = :userId AND uhe.\"EntityId\" = entity.\"Id\" AND uhe.\"EntityType\" = :type)");
						}

						break;
					// Recent means the user has any read marker on the document, however old.
					case DirectoryType.Recent:
						p.Add(
							"DocumentType",
							(int)EntityTypes.Document);
						directories.Add(
							"entity.\"Id\" IN (SELECT DISTINCT uf.\"EntityId\" " +
							"FROM public.\"UserReads\" " +
							"AS uf  WHERE uf.\"UserId\"=:userId AND uf.\"Type\"=:DocumentType)");
						break;

					// Own is an AND filter rather than a directories alternative. It keeps the
					// user's documents that carry the HasRights or HasShare flag set by
					// MarkHasRights and UpdateShare.
					case DirectoryType.Own:
						rights.Clear();
						condition.Add(
							"entity.\"OwnerId\"=:userId AND (entity.\"HasRights\"=true OR entity.\"HasShare\"= true)");
						break;
				}
			}

			// ComputedScopeTypes is a flag set, and each flag adds one alternative to the
			// directories group, so Favorites|Recent returns documents that are favourites or have
			// been read. Own and Shared are also added to rights, which lets those documents pass
			// the access group added later.
			if (request.ComputedScopeTypes != DirectoryType.None)
			{
				p.Add(
					":documentEntityType",
					(int)EntityTypes.Document);
				if (request.ComputedScopeTypes.HasFlag(DirectoryType.Favorites))
				{
					directories.Add(
						"entity.\"Id\" IN (SELECT fav.\"EntityId\" FROM public.\"UserFavorites\" AS fav WHERE fav.\"UserId\"=:userId AND fav.\"Type\"=:documentEntityType)");
				}

				if (request.ComputedScopeTypes.HasFlag(DirectoryType.Recent))
				{
					directories.Add(
						"entity.\"Id\" IN (SELECT DISTINCT lastRead.\"EntityId\" FROM public.\"UserReads\" AS lastRead WHERE lastRead.\"UserId\"=:userId AND lastRead.\"Type\"=:documentEntityType)");
				}

				if (request.ComputedScopeTypes.HasFlag(DirectoryType.Own))
				{
					directories.Add(
						"(entity.\"OwnerId\"=:userId AND (entity.\"HasRights\"=true OR entity.\"HasShare\"=true))");
					rights.Add(
						"(entity.\"OwnerId\"=:userId AND (entity.\"HasRights\"=true OR entity.\"HasShare\"=true))");
				}

				// Shared scope is skipped without a User. The rights copy is taken before the
				// hidden-entity test is appended, so only the directories alternative drops hidden
				// documents.
				if (request.ComputedScopeTypes.HasFlag(DirectoryType.Shared) && request.User != null)
				{
					var sharedScopeRights = "(entity.\"OwnerId\" <> :userId AND entity.\"Id\" IN (" +
						SqlHelper.GetSharedEntityIds(request.User, p, request.RequireReadAccess) + "))";
					rights.Add(sharedScopeRights);

					if (!request.IncludeHidden)
					{
						sharedScopeRights += " AND NOT EXISTS (SELECT 1 FROM public.\"UserHiddenEntities\" AS hidden " +
							"WHERE hidden.\"UserId\" = :userId AND hidden.\"EntityId\" = entity.\"Id\" " +
							"AND hidden.\"EntityType\" = :type)";
					}

					directories.Add(
						sharedScopeRights);
				}
			}

			// Directory filters cover documents directly in the listed directories, not in their
			// subdirectories. They are ORed with the other alternatives; for example, Favorites
			// scope plus DirectoryId 5 gives '(favourite subquery OR entity."DirectoryId" =
			// :directoryId)'.
			if (request.DirectoryIds?.Length > 0)
			{
				var dirIds = string.Join(",", request.DirectoryIds);
				directories.Add($"entity.\"DirectoryId\" IN ({dirIds})");
			}

			if (request.DirectoryId.HasValue)
			{
				p.Add(":directoryId",
					request.DirectoryId);
				directories.Add("entity.\"DirectoryId\" = :directoryId");
			}

			if (directories.FastAny())
			{
				condition.Add($"({SqlHelper.JoinWhere(directories, " OR ")})");
			}

			// This parameter is read by the callers' Files join, not by any fragment built here.
			p.Add(":accessModifier",
				FileAccessModifier.Public);

			if (request.Id != null)
			{
				p.Add(":id",
					request.Id);
				condition.Add("entity.\"Id\" = :id");
			}

			// Like is wrapped in % on both sides and compared case-insensitively with name or
			// description. Any % or _ in the user's text keeps its pattern meaning.
			if (!string.IsNullOrEmpty(request.Like))
			{
				p.Add(
					":like",
					"%" + request.Like + "%");
				condition.Add(
					"(entity.\"Name\" ILike :like OR entity.\"Description\" ILike :like)");
			}

			// NamePattern is bound as given, so the caller supplies the wildcards; a backslash
			// escapes a literal % or _.
			if (!string.IsNullOrEmpty(request.NamePattern))
			{
				p.Add(
					":namePattern",
					request.NamePattern);
				condition.Add(
					@"entity.""Name"" ILIKE :namePattern ESCAPE '\'");
			}

			// Drops documents whose directory, or any ancestor listed for it in
			// DirectoryHierarchies, has one of the excluded types. The newline and tab pieces only
			// lay out the SQL text.
			if (request.ExcludedDirectoryTypes?.Length > 0)
			{
				p.Add(
					":excludedDirectoryTypes",
					request.ExcludedDirectoryTypes.Select(x => (int)x).ToArray());
				condition.Add(
					"NOT EXISTS (" +
					"\n\t\t\t\t\t\t\t\t\t" +
					"SELECT 1" +
					"\n\t\t\t\t\t\t\t\t\t" +
					"FROM public.\"DocumentDirectories\" excluded_root" +
					"\n\t\t\t\t\t\t\t\t\t" +
					"WHERE excluded_root.\"Type\" = ANY(:excludedDirectoryTypes)" +
					"\n\t\t\t\t\t\t\t\t\t\t" +
					"AND (excluded_root.\"Id\" = entity.\"DirectoryId\" OR EXISTS (" +
					"\n\t\t\t\t\t\t\t\t\t\t\t" +
					"SELECT 1" +
					"\n\t\t\t\t\t\t\t\t\t\t\t" +
					"FROM public.\"DirectoryHierarchies\" hierarchy" +
					"\n\t\t\t\t\t\t\t\t\t\t\t" +
					"WHERE hierarchy.\"DirectoryId\" = entity.\"DirectoryId\"" +
					"\n\t\t\t\t\t\t\t\t\t\t\t\t" +
					"AND hierarchy.\"ParentId\" = excluded_root.\"Id\")))");
			}

			// Root ids are de-duplicated before binding; the tree test itself comes from
			// SqlHelper.
			if (request.ExcludedDirectoryRootIds?.Length > 0)
			{
				p.Add(
					":excludedDirectoryRootIds",
					request.ExcludedDirectoryRootIds.Distinct().ToArray());
				condition.Add(SqlHelper.GetNotInExcludedDirectoryTreeCondition("entity.\"DirectoryId\""));
			}

			// Everything in this block needs a User: per-user exclusions, owner and grant
			// alternatives, and trash hiding.
			if (request.User != null)
			{
				// Documents listed in UserAccessExcludes for this user are removed whatever grants
				// exist, because this is an AND entry while grants are only OR alternatives.
				condition.Add(
					$"NOT EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" uae " +
					$"WHERE uae.\"EntityId\" = entity.\"Id\" AND uae.\"UserId\" = :userId " +
					$"AND uae.\"EntityType\" = {(int)EntityTypes.Document})");

				// Admin status comes from the request flag or from the user's admin check for
				// their own CustomerId. The owner alternative is added for non-admins and whenever
				// read access is required, so an admin without RequireReadAccess gets none here.
				var isAdmin = request.IsAdmin || request.User.IsAdmin(request.User.CustomerId);
				if (request.RequireReadAccess || !isAdmin)
				{
					rights.Add("entity.\"OwnerId\"=:userId");
				}

				// Special directories the caller marked as readable become one more access
				// alternative, and only when read access is required.
				if (request.RequireReadAccess && request.ReadableSpecialDirectoryIds?.Length > 0)
				{
					p.Add(":readableSpecialDirectoryIds", request.ReadableSpecialDirectoryIds);
					rights.Add("entity.\"DirectoryId\" = ANY(:readableSpecialDirectoryIds)");
				}

				AddAdminCustomersCondition(request, p, rights);
				// Non-admins never see documents placed directly in a GlobalTrash directory;
				// subdirectories of such a directory are not tested here.
				if (!isAdmin)
				{
					p.Add(":globalTrashType", (int)DirectoryType.GlobalTrash);
					condition.Add(
						"NOT EXISTS (SELECT 1 FROM public.\"DocumentDirectories\" d " +
						"WHERE d.\"Id\" = entity.\"DirectoryId\" AND d.\"Type\" = :globalTrashType)");
				}

				// Grant checks on the document and on its directory come from SqlHelper. An empty
				// string means there is no fragment, and nothing is added.
				var readCondition = SqlHelper.GetConditionAccessRightsExists(
					request,
					EntityTypes.Document,
					"entity.\"Id\"", request.RequireReadAccess);
				var directoryReadCondition =
					SqlHelper.GetConditionAccessRightsExists(
						request,
						EntityTypes.Directory,
						"entity.\"DirectoryId\"",
						request.RequireReadAccess);
				if (!string.IsNullOrEmpty(readCondition))
				{
					rights.Add(readCondition);
				}

				if (!string.IsNullOrEmpty(directoryReadCondition))
				{
					rights.Add(
						directoryReadCondition);
				}
			}

			// File-type filters may test f.MimeType, so they rely on the callers' Files join.
			AddFileTypeCondition(
				request,
				p,
				condition,
				optimizeFileTypeFilter);

			// The prefix names the parameters; for example, 'created' binds :createdFrom and
			// :createdTo and gives Date >= from AND Date < to. This half-open range means midnight
			// of one day to midnight of the next covers exactly that day.
			AddDateRangeCondition(p, condition, "entity.\"Date\"", "created", request.CreatedFrom, request.CreatedTo);
			AddDateRangeCondition(p, condition, "entity.\"Timestamp\"", "modified", request.ModifiedFrom,
				request.ModifiedTo);
			AddOwnerCondition(request, p, condition);
			AddAccessRightsCondition(request, p, condition);
			AddCategoriesCondition(request, p, condition);
			AddHiddenCategoriesCondition(p, condition);
			// 'pdf' becomes '%.pdf', so any name ending in .pdf in any letter case matches; an
			// input with a leading dot would become '%..pdf'.
			if (!string.IsNullOrEmpty(request.Extension))
			{
				p.Add(
					"Extension",
					"%." + request.Extension);
				condition.Add(
					"(entity.\"Name\"  ILike :Extension)");
			}

			// When read access is required and the admin scope covers all customers, the whole
			// rights group is left out, so only the other filters limit such a request. With no
			// rights entries at all, no access group is added either.
			var hasAllCustomersAdminScope =
				request.RequireReadAccess &&
				request.AdminScope is
				{
					AllCustomers: true
				};
			if (rights.FastAny() && !hasAllCustomersAdminScope)
			{
				condition.Add($"({string.Join(" OR ", rights)})");
			}

			// MimeType is an exact, case-sensitive match on the joined file. A file left out by
			// the AccessModifier join has a null MimeType and so fails this test.
			if (!string.IsNullOrEmpty(request.MimeType))
			{
				p.Add(
					"MimeType",
					request.MimeType);
				condition.Add(
					"(f.\"MimeType\"=:MimeType)");
			}

			return condition;
		}

		/// <summary>
		/// The add file type condition.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <param name="p">The p.</param>
		/// <param name="condition">The condition.</param>
		/// <param name="optimizeFileTypeFilter">The optimize file type filter.</param>
		private static void AddFileTypeCondition(
			GetDocument request,
			DynamicParameters p,
			List<string> condition,
			bool optimizeFileTypeFilter)
		{
			// The lower() plus LIKE form is used only when the caller allows it and
			// SqlHelper.ShouldUseReadableIdSets agrees. That form matches only if the masks and
			// prefixes from SearchFileTypeMap are lower case, while the ILIKE form ignores case on
			// both sides.
			var useLowerCaseNameFilter = optimizeFileTypeFilter &&
				SqlHelper.ShouldUseReadableIdSets(request, request.RequireReadAccess);

			var fileTypes = new List<string>(4);
			var hasShortcutFileType =
				SearchFileTypeMap.ContainsShortcut(request.FileTypes);
			var hasOtherFileType =
				SearchFileTypeMap.ContainsOther(request.FileTypes);
			// Shortcut documents are the DocumentType values whose IsLabel() is true. The array is
			// needed both to select them and, for the Other category, to exclude them.
			if (hasShortcutFileType || hasOtherFileType)
			{
				var shortcutValues = Enum.GetValues<DocumentType>()
					.Where(x => x.IsLabel())
					.Select(x => (int)x)
					.ToArray();
				p.Add(":shortcutDocumentTypes", shortcutValues);
			}

			if (hasShortcutFileType)
			{
				fileTypes.Add("entity.\"Type\" = ANY(:shortcutDocumentTypes)");
			}

			// Other means none of the known categories: not a shortcut, a name matching no known
			// mask, and a MIME type starting with no known prefix. COALESCE turns a null name or
			// MIME type into an empty string, so a document without a joined file still counts as
			// matching no prefix.
			if (hasOtherFileType)
			{
				p.Add(":otherExcludedMasks", SearchFileTypeMap.GetAllKnownNameMasks());
				p.Add(
					":otherExcludedMimePrefixes",
					SearchFileTypeMap.GetAllKnownMimePrefixes().Select(x => x + "%").ToArray());
				fileTypes.Add(
					"(entity.\"Type\" <> ALL(:shortcutDocumentTypes) " +
					"AND COALESCE(entity.\"Name\", '') NOT ILIKE ALL(:otherExcludedMasks) " +
					"AND COALESCE(f.\"MimeType\", '') NOT ILIKE ALL(:otherExcludedMimePrefixes))");
			}

			// Masks are bound as given, so they carry their own wildcards.
			var nameMasks = SearchFileTypeMap.GetNameMasks(request.FileTypes);
			if (nameMasks.Length > 0)
			{
				p.Add(":fileTypeMasks", nameMasks);
				fileTypes.Add(
					useLowerCaseNameFilter
						? "lower(entity.\"Name\") LIKE ANY(:fileTypeMasks)"
						: "entity.\"Name\" ILIKE ANY(:fileTypeMasks)");
			}

			// Each MIME prefix gets a trailing %; for example, 'image/' becomes 'image/%'.
			var mimePrefixes = SearchFileTypeMap.GetMimePrefixes(request.FileTypes);
			if (mimePrefixes.Length > 0)
			{
				p.Add(":fileTypeMimePrefixes", mimePrefixes.Select(x => x + "%").ToArray());
				fileTypes.Add(
					useLowerCaseNameFilter
						? "lower(f.\"MimeType\") LIKE ANY(:fileTypeMimePrefixes)"
						: "f.\"MimeType\" ILIKE ANY(:fileTypeMimePrefixes)");
			}

			// All selected file types form one OR group, so asking for two types returns documents
			// of either type.
			if (fileTypes.FastAny())
			{
				condition.Add($"({SqlHelper.JoinWhere(fileTypes, " OR ")})");
			}
		}


		/// <summary>
		/// Acts only for read-access requests with at least one admin customer id. It adds a rights
		/// alternative admitting any document whose directory belongs to one of those customers,
		/// and duplicate ids are removed before binding.
		/// </summary>
		private static void AddAdminCustomersCondition(
			GetDocument request,
			DynamicParameters p,
			List<string> rights)
		{
			var adminCustomerIds = request.AdminScope?.CustomerIds;
			if (!request.RequireReadAccess || !(adminCustomerIds?.Count > 0))
			{
				return;
			}

			p.Add(
				":adminCustomerIds",
				adminCustomerIds.Distinct().ToArray());
			rights.Add(
				"EXISTS (SELECT 1 FROM public.\"DocumentDirectories\" admin_dir " +
				"WHERE admin_dir.\"Id\" = entity.\"DirectoryId\" " +
				"AND admin_dir.\"CustomerId\" = ANY(:adminCustomerIds))");
		}

		#region Document Owner Filter (Admin)

		/// <summary>
		/// The add owner condition.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <param name="p">The p.</param>
		/// <param name="condition">The condition.</param>
		private static void AddOwnerCondition(
			GetDocument request,
			DynamicParameters p,
			List<string> condition)
		{
			// An include list keeps only documents of those owners; both lists are de-duplicated.
			if (request.DocumentOwnerIds?.Length > 0)
			{
				p.Add(
					":documentOwnerIds",
					request.DocumentOwnerIds.Distinct().ToArray());
				condition.Add("entity.\"OwnerId\" = ANY(:documentOwnerIds)");
			}

			// The explicit IS NULL keeps unowned documents, because <> ALL against a NULL owner is
			// unknown rather than true.
			if (request.ExcludedDocumentOwnerIds?.Length > 0)
			{
				p.Add(
					":excludedDocumentOwnerIds",
					request.ExcludedDocumentOwnerIds.Distinct().ToArray());
				condition.Add("(entity.\"OwnerId\" IS NULL OR entity.\"OwnerId\" <> ALL(:excludedDocumentOwnerIds))");
			}
		}

		#endregion

		#region Access Rights Filter (GrantedFrom / GrantedBy)

		/// <summary>
		/// The add access rights condition.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <param name="p">The p.</param>
		/// <param name="condition">The condition.</param>
		private static void AddAccessRightsCondition(
			GetDocument request,
			DynamicParameters p,
			List<string> condition)
		{
			// Given-to selects documents with a grant to one of the listed users. Granted-by
			// selects documents with a grant whose OwnerId, the granting user, is listed. With
			// both lists a document must pass both tests, possibly through different grant rows.
			var hasGivenFilter = request.AccessGivenToUserIds?.Length > 0;
			var hasGrantedFilter = request.AccessGrantedByUserIds?.Length > 0;

			if (!hasGivenFilter && !hasGrantedFilter)
			{
				return;
			}

			// Grants count when their type lies above Deny and at most ShareManage, which depends
			// on the numeric order of AccessType. The scope code may already have bound
			// :documentEntityType, with the same value.
			p.Add(":documentEntityType", (int)EntityTypes.Document);
			p.Add(":denyAccessType", (int)AccessType.Deny);
			p.Add(":maxAccessRight", (int)AccessType.ShareManage);

			if (hasGivenFilter)
			{
				p.Add(":accessGivenToUserIds", request.AccessGivenToUserIds!.Distinct().ToArray());
				condition.Add(
					"EXISTS (SELECT 1 FROM public.\"UserAccessRights\" AS accessTo " +
					"WHERE accessTo.\"EntityId\" = entity.\"Id\" AND accessTo.\"EntityType\" = :documentEntityType " +
					"AND accessTo.\"Type\" > :denyAccessType AND accessTo.\"Type\" <= :maxAccessRight " +
					"AND accessTo.\"UserId\" = ANY(:accessGivenToUserIds))");
			}

			if (hasGrantedFilter)
			{
				p.Add(":accessGrantedByUserIds", request.AccessGrantedByUserIds!.Distinct().ToArray());
				condition.Add(
					"EXISTS (SELECT 1 FROM public.\"UserAccessRights\" AS accessBy " +
					"WHERE accessBy.\"EntityId\" = entity.\"Id\" AND accessBy.\"EntityType\" = :documentEntityType " +
					"AND accessBy.\"Type\" > :denyAccessType AND accessBy.\"Type\" <= :maxAccessRight " +
					"AND accessBy.\"OwnerId\" = ANY(:accessGrantedByUserIds))");
			}
		}

		#endregion

		#region Date Range Filter

		/// <summary>
		/// The add date range condition.
		/// </summary>
		/// <param name="p">The p.</param>
		/// <param name="condition">The condition.</param>
		/// <param name="field">The field.</param>
		/// <param name="parameterPrefix">The parameter prefix.</param>
		/// <param name="from">The from.</param>
		/// <param name="to">The to.</param>
		private static void AddDateRangeCondition(
			DynamicParameters p,
			List<string> condition,
			string field,
			string parameterPrefix,
			DateTime? from,
			DateTime? to)
		{
			if (from.HasValue)
			{
				p.Add(":" + parameterPrefix + "From", from.Value);
				condition.Add(field + " >= :" + parameterPrefix + "From");
			}

			if (to.HasValue)
			{
				p.Add(":" + parameterPrefix + "To", to.Value);
				condition.Add(field + " < :" + parameterPrefix + "To");
			}
		}

		#endregion

		#region Hidden Categories Filter

		/// <summary>
		/// The add hidden categories condition.
		/// </summary>
		/// <param name="p">The p.</param>
		/// <param name="condition">The condition.</param>
		private static void AddHiddenCategoriesCondition(
			DynamicParameters p,
			List<string> condition)
		{
			// Hidden ids are read from ProhibitingPolicyVisibilityScope.HiddenCategoryIds, not
			// from the request; an empty set adds nothing.
			var hiddenCategoryIds = ProhibitingPolicyVisibilityScope.HiddenCategoryIds;
			if (hiddenCategoryIds.Count == 0)
			{
				return;
			}

			p.Add(
				":hiddenCategoryIds",
				hiddenCategoryIds.ToList());
			p.Add(":hiddenDocumentEntityType", (int)EntityTypes.Document);
			p.Add(":hiddenDirectoryEntityType", (int)EntityTypes.Directory);
			// Drops a document linked to a hidden category directly, through its directory, or
			// through any ancestor of its directory in DirectoryHierarchies.
			condition.Add(
				"NOT EXISTS (SELECT 1 FROM public.\"CategoryEntityLinks\" hcel " +
				"WHERE hcel.\"CategoryId\" = ANY(:hiddenCategoryIds) AND (" +
				"    (hcel.\"EntityType\" = :hiddenDocumentEntityType AND hcel.\"EntityId\" = entity.\"Id\") " +
				"    OR (hcel.\"EntityType\" = :hiddenDirectoryEntityType AND (" +
				"        hcel.\"EntityId\" = entity.\"DirectoryId\" " +
				"        OR hcel.\"EntityId\" IN (SELECT dh.\"ParentId\" FROM public.\"DirectoryHierarchies\" dh " +
				"WHERE dh.\"DirectoryId\" = entity.\"DirectoryId\")" +
				"    ))" +
				"))");
		}

		#endregion

		#region Categories Filter

		/// <summary>
		/// The add categories condition.
		/// </summary>
		/// <param name="request">The request.</param>
		/// <param name="p">The p.</param>
		/// <param name="condition">The condition.</param>
		private static void AddCategoriesCondition(
			GetDocument request,
			DynamicParameters p,
			List<string> condition)
		{
			if (!request.CategoryIds.FastAny())
			{
				return;
			}

			// Every requested category is required. The subquery counts distinct requested
			// categories reached through the document, its directory or an ancestor, and that
			// count must equal the number of distinct ids. For example, ids [3, 3, 7] become [3,
			// 7] with count 2, so a document tagged 3 whose parent directory is tagged 7 matches,
			// while one reaching only 3 does not. Category types 0 and 1 count for everyone, type
			// 2 only for its owner, and without a User the id 0 is used.
			var categoryIds = request.CategoryIds!.Distinct().ToList();
			p.Add(
				":categoryIds",
				categoryIds);
			p.Add(
				":categoryCount",
				categoryIds.Count);
			p.Add(
				":categoryUserId",
				request.User?.Id ?? 0);
			p.Add(":categoryDocumentEntityType", (int)EntityTypes.Document);
			p.Add(":categoryDirectoryEntityType", (int)EntityTypes.Directory);
			condition.Add(
				"(SELECT COUNT(DISTINCT cel.\"CategoryId\") " +
				"FROM public.\"CategoryEntityLinks\" cel " +
				"JOIN public.\"Category\" c ON c.\"Id\" = cel.\"CategoryId\" " +
				"WHERE cel.\"CategoryId\" = ANY(:categoryIds) " +
				"AND (" +
				"    (cel.\"EntityType\" = :categoryDocumentEntityType AND cel.\"EntityId\" = entity.\"Id\") " +
				"    OR (" +
				"cel.\"EntityType\" = :categoryDirectoryEntityType AND (" +
				"        cel.\"EntityId\" = entity.\"DirectoryId\" " +
				"        OR cel.\"EntityId\" IN (SELECT dh.\"ParentId\" FROM public.\"DirectoryHierarchies\" dh WHERE dh.\"DirectoryId\" = entity.\"DirectoryId\")" +
				"    ))" +
				") " +
				"AND (c.\"Type\" IN (0, 1) OR (c.\"Type\" = 2 AND c.\"OwnerId\" = :categoryUserId))) = :categoryCount");
		}

		#endregion

		/// <summary>
		/// A null or empty list returns an empty list without a query. One id is bound as a
		/// parameter, while several are written inline; for example, [4, 8] becomes 'doc."Id" IN
		/// (4,8)'.
		/// </summary>
		public List<DocumentInfo> GetShort(List<long> ids)
		{
			if (ids == null || !ids.FastAny())
			{
				return new List<DocumentInfo>();
			}

			var condition = new List<string>(1);
			var p = new DynamicParameters();
			if (ids.Count == 1)
			{
				p.Add(":id", ids[0]);
				condition.Add("doc.\"Id\" =:id");
			}
			else
			{
				condition.Add("doc.\"Id\" IN (" + string.Join(",", ids) + ")");
			}

			return this.GetShortDocumentInfos(condition, p);
		}

		/// <summary>
		/// Returns documents directly in the directory, not in its subdirectories.
		/// </summary>
		public List<DocumentInfo> GetShort(long directoryId)
		{
			var condition = new List<string>(1);
			condition.Add("doc.\"DirectoryId\"=:directoryId");
			var p = new
			{
				directoryId
			};
			return this.GetShortDocumentInfos(condition, p);
		}

		/// <summary>
		/// The get expired ids.
		/// </summary>
		/// <param name="directoryId">The directory id.</param>
		/// <param name="expirationDate">The expiration date.</param>
		/// <returns>The directory content's ids which should be expired.</returns>
		public List<long> GetExpiredIds(long directoryId, DateTime expirationDate)
		{
			// The cutoff is inclusive: documents directly in the directory whose Timestamp is at
			// or before it are returned.
			var sql =
				"SELECT doc.\"Id\" FROM public.\"Documents\" AS doc WHERE " +
				"doc.\"DirectoryId\" = :directoryId AND " +
				"doc.\"Timestamp\" <= :expirationDate;";

			using var connection = this.GetConnection();
			// The cutoff is marked Unspecified so it is sent as a plain timestamp, without any
			// conversion based on its Kind.
			return connection.Query<long>(
				sql,
				new
				{
					DirectoryId = directoryId,
					ExpirationDate = DateTime.SpecifyKind(
						expirationDate,
						DateTimeKind.Unspecified)
				},
				commandType: CommandType.Text).ToList();
		}

		/// <summary>
		/// Finds documents of one directory by stored Hash values, as produced by GetItemHash; an
		/// empty list returns an empty result without a query.
		/// </summary>
		public List<DocumentInfo> GetShort(List<string> hash, long directoryId)
		{
			if (!hash.FastAny())
			{
				return new List<DocumentInfo>();
			}

			var condition = new List<string>(1);

			condition.Add("doc.\"DirectoryId\"=:directoryId AND doc.\"Hash\" = ANY(:hashes)");

			var param = new
			{
				DirectoryId = directoryId,
				hashes = hash.ToArray()
			};

			return this.GetShortDocumentInfos(condition, param);
		}

		/// <summary>
		/// Returns null when no document has the id.
		/// </summary>
		public DocumentInfo GetShortById(long id)
		{
			var ids = new List<long> { id };
			return this.GetShort(ids).FirstOrDefault();
		}

		/// <summary>
		/// Shared reader for the GetShort overloads. It selects the document columns, including
		/// SourceDirectoryId, plus the current file's Size and MimeType, and appends the caller's
		/// conditions as an AND-joined WHERE. p may be an anonymous object or DynamicParameters,
		/// whichever the caller built.
		/// </summary>
		private List<DocumentInfo> GetShortDocumentInfos(List<string> condition, object p)
		{
			var sql =
				"SELECT doc.\"HasRights\",doc.\"HasShare\",doc.\"Id\" " +
				" ,doc.\"FileId\"" +
				",doc.\"Hash\" " +
				" ,doc.\"Name\" " +
				",doc.\"DirectoryId\" " +
				",doc.\"Timestamp\" " +
				",doc.\"Date\" " +
				",doc.\"Description\",doc.\"SourceDirectoryId\"" +
				",doc.\"Status\" " +
				",doc.\"Type\" " +
				",doc.\"OriginalFileId\" " +
				",doc.\"PreviewFileId\"," +
				" doc.\"OfflineFileId\",doc.\"OwnerId\" " +
				",f.\"Size\" AS \"Size\"" +
				",doc.\"Size\" AS \"TotalSize\" ,f.\"MimeType\" AS \"MimeType\"  FROM public.\"Documents\" AS doc " +
				"  " +
				"LEFT JOIN public.\"Files\" AS f" +
				"  ON f.\"Id\" = doc.\"FileId\" " +
				$"{SqlHelper.GetWhere(condition, " AND ")}" +
				";";

			using (var connection = GetConnection())
			{
				var documents = connection.Query<DocumentInfo>(
					sql, p).ToList();
				return documents;
			}
		}

		/// <summary>
		/// Pages through all documents by ascending Id and fills only Id and OwnerId; for example,
		/// offset 200 and count 100 return rows 201 to 300 of that order.
		/// </summary>
		public List<DocumentInfo> GetShort(long offset, long count)
		{
			var limit = $"LIMIT ({count}) OFFSET {offset}";

			var sql =
				"SELECT doc.\"Id\", doc.\"OwnerId\" " +
				" FROM public.\"Documents\" AS doc " +
				" ORDER BY doc.\"Id\"  " +
				$"{limit}" +
				" ;";

			using (var connection = GetConnection())
			{
				var documents = connection.Query<DocumentInfo>(
					sql, null, commandType: CommandType.Text,
					buffered: true).ToList();
				return documents;
			}
		}

		/// <summary>
		/// Sets the HasShare flag on every listed document in one statement, and an empty list does
		/// nothing. The Own filters in GetCondition read this flag.
		/// </summary>
		public void UpdateShare(List<long> ids, bool hasShare)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var sql =
				"UPDATE public.\"Documents\" SET \"HasShare\"=:hasShare WHERE \"Id\" IN (" + string.Join(",", ids) + ") ";
			using (var connection = GetConnection())
			{
				connection.Execute(
					sql,
					new
					{
						hasShare
					});
			}
		}

		/// <summary>
		/// Sets the HasRights flag on every listed document in one statement, and an empty list
		/// does nothing. The Own filters in GetCondition read this flag.
		/// </summary>
		public void MarkHasRights(List<long> ids, bool mark)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var sql =
				"UPDATE public.\"Documents\" SET \"HasRights\"=:mark WHERE \"Id\" IN (" + string.Join(",", ids) + ") ";
			using (var connection = GetConnection())
			{
				connection.Execute(
					sql,
					new
					{
						mark
					});
			}
		}

		/// <summary>
		/// Writes the document's own Size column, which search results expose as TotalSize rather
		/// than as the file Size.
		/// </summary>
		public void UpdateDocumentSize(long id, long size)
		{
			using (var connection = GetConnection())
			{
				var sql =
					"UPDATE public.\"Documents\"" +
					"  SET \"Size\"=:Size" +
					"  WHERE \"Id\"=:Id";

				connection.Execute(
					sql,
					new
					{
						Id = id,
						Size = size
					});
			}
		}

		/// <summary>
		/// Stores the given preview id directly, while ChangePreviewFileId copies it from
		/// FilePreviewLinks instead.
		/// </summary>
		public void UpdatePreviewFileId(long id, long previewFileId)
		{
			const string sql =
				"UPDATE public.\"Documents\" SET \"PreviewFileId\"=:PreviewFileId " +
				"WHERE \"Id\" = :Id; ";

			var param = new
			{
				Id = id,
				PreviewFileId = previewFileId
			};

			using (var connection = GetConnection())
			{
				connection.Execute(
					sql,
					param);
			}
		}

		/// <summary>
		/// Copies the preview recorded in FilePreviewLinks for the document's current FileId,
		/// taking that id from the row itself, and returns the stored value. The column becomes
		/// NULL when no link exists, and more than one link row for the file makes the scalar
		/// subquery fail. Null is also returned when no document has the Id.
		/// </summary>
		public long? ChangePreviewFileId(long fileId, long id)
		{
			const string sql =
				"UPDATE public.\"Documents\" d SET \"PreviewFileId\"=(SELECT pfd.\"PreviewFileId\" FROM public.\"FilePreviewLinks\" pfd WHERE pfd.\"FileId\" = d.\"FileId\" ) " +
				"WHERE d.\"Id\" = :Id RETURNING \"PreviewFileId\"; ";

			var param = new
			{
				Id = id,
				fileId
			};

			using (var connection = GetConnection())
			{
				return connection.Query<long?>(
						sql,
						param,
						commandType: CommandType.Text
					)
					.FirstOrDefault();
			}
		}

		/// <summary>
		/// True only when a preview link exists for the file and names a preview file.
		/// </summary>
		public bool HasFilePreview(long fileId)
		{
			const string sql =
				"SELECT EXISTS (SELECT 1 FROM public.\"FilePreviewLinks\" " +
				" WHERE \"FileId\" = :FileId AND \"PreviewFileId\" IS NOT NULL);";

			var param = new
			{
				fileId
			};

			using (var connection = GetConnection())
			{
				return connection.Query<bool>(
						sql,
						param,
						commandType: CommandType.Text
					)
					.FirstOrDefault();
			}
		}

		/// <summary>
		/// Collects owners of documents in the directory itself and in every directory that
		/// DirectoryHierarchies lists under it. UNION removes duplicates, and unowned documents are
		/// skipped.
		/// </summary>
		public List<long> GetOwnerIdsInSubtree(long directoryId)
		{
			const string sql =
				"SELECT doc.\"OwnerId\" " +
				"FROM public.\"Documents\" doc " +
				"WHERE doc.\"DirectoryId\" = :directoryId " +
					"AND doc.\"OwnerId\" IS NOT NULL " +
				"UNION " +
				"SELECT doc.\"OwnerId\" " +
				"FROM public.\"DirectoryHierarchies\" hierarchy " +
				"JOIN public.\"Documents\" doc ON doc.\"DirectoryId\" = hierarchy.\"DirectoryId\" " +
				"WHERE hierarchy.\"ParentId\" = :directoryId " +
					"AND doc.\"OwnerId\" IS NOT NULL";

			using (var connection = GetConnection())
			{
				return connection.Query<long>(
					sql,
					new
					{
						directoryId
					}).ToList();
			}
		}

		/// <summary>
		/// Stores the numeric value of the enum.
		/// </summary>
		public void ChangeType(long id, DocumentType type)
		{
			using (var connection = GetConnection())
			{
				var sql =
					"UPDATE public.\"Documents\"" +
					"  SET \"Type\"=:Type" +
					"  WHERE \"Id\"=:Id";

				connection.Execute(
					sql,
					new
					{
						Id = id,
						Type = (int)type
					});
			}
		}

		/// <summary>
		/// Returns the DocumentId of each version row whose FileId is listed, so a document appears
		/// once per matching version. An empty list returns an empty result without a query.
		/// </summary>
		public List<long> GetVersionsByFileIds(List<long> fileIds)
		{
			if (!fileIds.FastAny())
			{
				return new List<long>();
			}

			var sql =
				"SELECT " +
				" dv.\"DocumentId\"" +
				" FROM public.\"DocumentVersions\" AS dv " +
				" WHERE dv.\"FileId\" IN (" + string.Join(",", fileIds) + ")";
			using (var connection = GetConnection())
			{
				var ids = connection.Query<long>(
					sql, null, commandType: CommandType.Text,
					buffered: true).ToList();
				return ids;
			}
		}

		/// <summary>
		/// Gets all versions and editor-history files for one document.
		/// </summary>
		/// <param name="docId">Document id.</param>
		/// <returns>Version records.</returns>
		public List<DocumentVersion> GetVersions(long docId)
		{
			// Includes revision rows as well as main rows. The INNER JOIN to Files drops any
			// version whose file row is missing, and CurrentFileId lets the caller mark the
			// current version.
			const string sql =
				"SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", dv.\"ChangesFileId\", f.\"Size\", " +
				"dv.\"Timestamp\" AS Date, f.\"OwnerId\", d.\"FileId\" AS CurrentFileId, dv.\"RevisionId\" " +
				" FROM public.\"DocumentVersions\" AS dv " +
				"  INNER JOIN public.\"Documents\" AS d " +
				" ON d.\"Id\" = dv.\"DocumentId\" " +
				" INNER JOIN public.\"Files\" AS f " +
				" ON f.\"Id\" = dv.\"FileId\" " +
				" WHERE " +
				"dv.\"DocumentId\"=:docId";
			using (var connection = this.GetConnection())
			{
				return connection.Query<DocumentVersion>(
					sql,
					new
					{
						docId
					}).ToList();
			}
		}

		/// <summary>
		/// Gets appendable main-file versions for one document.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="fileId">The optional file id filter.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="count">The optional count.</param>
		/// <returns>The versions.</returns>
		public List<DocumentVersion> GetMainVersions(
			long docId,
			long? fileId,
			int offset,
			int? count)
		{
			// RevisionId IS NULL keeps only main rows. The casts let PostgreSQL type the
			// parameters when they are null: a null fileId disables that filter, and a null count
			// gives LIMIT NULL, which returns all remaining rows. Rows come newest first, with
			// FileId breaking ties between equal timestamps.
			const string sql =
				"SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", dv.\"ChangesFileId\", f.\"Size\", " +
				"dv.\"Timestamp\" AS Date, f.\"OwnerId\", d.\"FileId\" AS CurrentFileId, dv.\"RevisionId\" " +
				"FROM public.\"DocumentVersions\" dv " +
				"INNER JOIN public.\"Documents\" d ON d.\"Id\" = dv.\"DocumentId\" " +
				"INNER JOIN public.\"Files\" f ON f.\"Id\" = dv.\"FileId\" " +
				"WHERE dv.\"DocumentId\" = :docId AND dv.\"RevisionId\" IS NULL " +
				"AND (CAST(:fileId AS bigint) IS NULL OR dv.\"FileId\" = :fileId) " +
				"ORDER BY dv.\"Timestamp\" DESC, dv.\"FileId\" DESC " +
				"OFFSET :offset LIMIT CAST(:count AS integer)";
			using (var connection = GetConnection())
			{
				return connection.Query<DocumentVersion>(
					sql,
					new
					{
						docId,
						fileId,
						offset,
						count
					}).ToList();
			}
		}

		/// <summary>
		/// Gets editor-history versions with a total count.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="offset">The zero-based offset.</param>
		/// <param name="count">The page size.</param>
		/// <param name="totalCount">The total count.</param>
		/// <returns>The versions.</returns>
		public List<DocumentVersion> GetEditorVersions(long docId, int offset, int count, out int totalCount)
		{
			// Two statements run in one round trip, and the count must be read before the page.
			// The count has no Files join, so it can exceed the rows the page can return when a
			// file row is missing. Pages run by Number from the highest; for example, offset 10
			// and count 10 over Numbers 1 to 25 return 15 down to 6.
			const string countSql =
				"SELECT COUNT(*) FROM public.\"DocumentVersions\" " +
				"WHERE \"DocumentId\"=:docId AND \"RevisionId\" IS NULL; " +
				"SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", dv.\"ChangesFileId\", f.\"Size\", " +
				"dv.\"Timestamp\" AS Date, f.\"OwnerId\", d.\"FileId\" AS CurrentFileId, dv.\"RevisionId\" " +
				"FROM public.\"DocumentVersions\" dv " +
				"INNER JOIN public.\"Documents\" d ON d.\"Id\"=dv.\"DocumentId\" " +
				"INNER JOIN public.\"Files\" f ON f.\"Id\"=dv.\"FileId\" " +
				"WHERE dv.\"DocumentId\"=:docId AND dv.\"RevisionId\" IS NULL " +
				"ORDER BY dv.\"Number\" DESC OFFSET :offset LIMIT :count";
			using (var connection = GetConnection())
			{
				using (var multi = connection.QueryMultiple(
					countSql,
					new { docId, offset, count }))
				{
					totalCount = multi.ReadSingle<int>();
					return multi.Read<DocumentVersion>().ToList();
				}
			}
		}

		/// <summary>
		/// Gets one editor-history file.
		/// </summary>
		/// <param name="docId">Document id.</param>
		/// <param name="fileId">File id.</param>
		/// <returns>Version record.</returns>
		public DocumentVersion GetEditorVersion(long docId, long fileId)
		{
			const string sql =
				"SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", dv.\"ChangesFileId\", f.\"Size\", " +
				"dv.\"Timestamp\" AS Date, f.\"OwnerId\", d.\"FileId\" AS CurrentFileId, dv.\"RevisionId\" " +
				"FROM public.\"DocumentVersions\" dv " +
				"INNER JOIN public.\"Documents\" d ON d.\"Id\"=dv.\"DocumentId\" " +
				"INNER JOIN public.\"Files\" f ON f.\"Id\"=dv.\"FileId\" " +
				"WHERE dv.\"DocumentId\"=:docId AND dv.\"FileId\"=:fileId AND dv.\"RevisionId\" IS NULL";
			using (var connection = GetConnection())
			{
				return connection.QuerySingleOrDefault<DocumentVersion>(
					sql,
					new { docId, fileId });
			}
		}

		/// <summary>
		/// Gets the previous editor-history file.
		/// </summary>
		/// <param name="docId">Document id.</param>
		/// <param name="number">Current version number.</param>
		/// <returns>Version record.</returns>
		public DocumentVersion GetPreviousEditorVersion(long docId, long number)
		{
			// Looks up Number minus one, so 5 gives 4. The result is null when that number is
			// absent, for example for version 1 or after the previous row was deleted.
			const string sql =
				"SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", dv.\"ChangesFileId\", f.\"Size\", " +
				"dv.\"Timestamp\" AS Date, f.\"OwnerId\", d.\"FileId\" AS CurrentFileId, dv.\"RevisionId\" " +
				"FROM public.\"DocumentVersions\" dv " +
				"INNER JOIN public.\"Documents\" d ON d.\"Id\"=dv.\"DocumentId\" " +
				"INNER JOIN public.\"Files\" f ON f.\"Id\"=dv.\"FileId\" " +
				"WHERE dv.\"DocumentId\"=:docId AND dv.\"RevisionId\" IS NULL " +
				"AND dv.\"Number\"=:previousNumber";
			using (var connection = GetConnection())
			{
				return connection.QuerySingleOrDefault<DocumentVersion>(
					sql,
					new { docId, previousNumber = number - 1L });
			}
		}

		/// <summary>
		/// Links one stored file to a document.
		/// </summary>
		/// <param name="fileId">File id.</param>
		/// <param name="docId">Document id.</param>
		/// <param name="revisionId">Optional revision id.</param>
		public void LinkVersion(long fileId, long docId, long? revisionId)
		{
			// Adds the row only if this file is not yet linked to the document, so repeating the
			// call does nothing. Main rows get the next Number after the highest main Number, so 3
			// becomes 4 and the first one gets 1, while revision rows keep a NULL Number.
			const string sql =
				"INSERT INTO public.\"DocumentVersions\" " +
				"(\"DocumentId\",\"FileId\",\"RevisionId\",\"Number\") " +
				"SELECT :docId, :fileId, :revisionId, " +
				"CASE WHEN :revisionId IS NULL THEN " +
				"COALESCE((SELECT MAX(dv.\"Number\") FROM public.\"DocumentVersions\" dv " +
				"WHERE dv.\"DocumentId\"=:docId AND dv.\"RevisionId\" IS NULL), 0) + 1 ELSE NULL END " +
				"WHERE NOT EXISTS(SELECT 1 FROM public.\"DocumentVersions\" x " +
				"WHERE x.\"DocumentId\"=:docId AND x.\"FileId\"=:fileId)";
			using (var connection = GetConnection())
			using (var transaction = connection.BeginTransaction())
			{
				// The advisory lock on the document id makes LinkVersion, TryCommitVersion and
				// DeleteVersionsWithRevisions wait for each other, so two callers cannot compute
				// the same next Number. PostgreSQL releases the lock at commit or rollback.
				connection.Execute(
					"SELECT pg_advisory_xact_lock(:docId)",
					new { docId },
					transaction);
				connection.Execute(
					sql,
					new { docId, fileId, revisionId },
					transaction);
				transaction.Commit();
			}
		}

		/// <summary>
		/// Publishes one uploaded version if the current file did not change.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="expectedFileId">The current file id.</param>
		/// <param name="newFileId">The uploaded file id.</param>
		/// <param name="size">The uploaded file size.</param>
		/// <param name="date">The changes date.</param>
		/// <returns>The publish result.</returns>
		public bool TryCommitVersion(
			long docId,
			long expectedFileId,
			long newFileId,
			long size,
			DateTime date)
		{
			using (var connection = GetConnection())
			using (var transaction = connection.BeginTransaction())
			{
				connection.Execute(
					"SELECT pg_advisory_xact_lock(:docId)",
					new { docId },
					transaction);
				// The update succeeds only while the document still points at expectedFileId. For
				// example, with two uploads based on file 100, the first sets FileId to 101, and
				// the second then matches no row and returns false. PreviewFileId is reset to NULL
				// together with the file switch.
				var rows = connection.Execute(
					"UPDATE public.\"Documents\" SET \"FileId\"=:newFileId, \"Size\"=:size, " +
					"\"Timestamp\"=timezone('utc', now()), \"Date\"=:date, \"PreviewFileId\"=NULL " +
					"WHERE \"Id\"=:docId AND \"FileId\"=:expectedFileId",
					new { docId, expectedFileId, newFileId, size, date },
					transaction);
				// Zero rows also covers a missing document; in either case nothing is written.
				if (rows != 1)
				{
					transaction.Rollback();
					return false;
				}

				// Appends the new file as the next main version, numbered the same way as in
				// LinkVersion and under the same lock.
				connection.Execute(
					"INSERT INTO public.\"DocumentVersions\" " +
					"(\"DocumentId\",\"FileId\",\"RevisionId\",\"Number\") " +
					"SELECT :docId, :newFileId, NULL, COALESCE(MAX(\"Number\"), 0) + 1 " +
					"FROM public.\"DocumentVersions\" WHERE \"DocumentId\"=:docId " +
					"AND \"RevisionId\" IS NULL",
					new { docId, expectedFileId, newFileId, size, date },
					transaction);
				transaction.Commit();
				return true;
			}
		}

		/// <summary>
		/// Attaches persisted editor changes to a history row.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="versionFileId">The history file id.</param>
		/// <param name="changesFileId">The changes file id.</param>
		/// <returns>True when the row was updated.</returns>
		public bool LinkChangesFile(long docId, long versionFileId, long changesFileId)
		{
			// Only a main row with no changes file yet is updated, so a second call for the same
			// row returns false and keeps the first changes file.
			using (var connection = GetConnection())
			{
				return connection.Execute(
					"UPDATE public.\"DocumentVersions\" SET \"ChangesFileId\"=:changesFileId " +
					"WHERE \"DocumentId\"=:docId AND \"FileId\"=:versionFileId AND \"RevisionId\" IS NULL " +
					"AND \"ChangesFileId\" IS NULL",
					new { docId, versionFileId, changesFileId }) == 1;
			}
		}

		/// <summary>
		/// Checks whether a file participates in editor history.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="fileId">The file id.</param>
		/// <returns>True for editor-history file or changes file.</returns>
		public bool IsEditorHistoryFile(long docId, long fileId)
		{
			// Matches either the history file or its attached changes file, on main rows only.
			using (var connection = GetConnection())
			{
				return connection.ExecuteScalar<bool>(
					"SELECT EXISTS(SELECT 1 FROM public.\"DocumentVersions\" " +
					"WHERE \"DocumentId\"=:docId AND \"RevisionId\" IS NULL " +
					"AND (\"FileId\"=:fileId OR \"ChangesFileId\"=:fileId))",
					new { docId, fileId });
			}
		}

		/// <summary>
		/// Switches the current file without the document lock and without adding a version row,
		/// both of which TryCommitVersion does.
		/// </summary>
		public void ChangeVersion(long fileId, long docId)
		{
			var sql =
				"UPDATE public.\"Documents\"" +
				"  SET \"FileId\"=:fileId" +
				"  WHERE \"Id\"=:Id";

			using (var connection = GetConnection())
			{
				connection.Execute(
					sql,
					new
					{
						Id = docId,
						fileId
					});
			}
		}

		/// <summary>
		/// Counts documents per directory. With OwnerId set, TotalCount counts that owner's
		/// documents, and ReadCount counts the directory's documents of any owner changed after the
		/// owner's last read marker on the directory, which gives zero when there is no marker. The
		/// two joins multiply rows, hence the DISTINCT counts. Without OwnerId, a simpler total per
		/// directory is used.
		/// </summary>
		public List<Counters> GetCountGroup(GetDocument request)
		{
			ArgumentNullException.ThrowIfNull(request);

			var parameters = new DynamicParameters();
			// For the Shared view with a user, documents excluded for that user are removed inside
			// the join conditions, so a directory still appears with lower counts instead of
			// disappearing.
			var excludeSharedFromRecentNewCounter = request.DirectoryType == DirectoryType.Shared
				&& request.User != null;
			if (excludeSharedFromRecentNewCounter)
			{
				parameters.Add(":excludedUserId", request.User.Id);
			}

			var recentJoin = excludeSharedFromRecentNewCounter
				? GetNotExcludedDocumentJoin("entity")
				: string.Empty;
			var totalRecentJoin = excludeSharedFromRecentNewCounter
				? GetNotExcludedDocumentJoin("entity2")
				: string.Empty;

			var sqlQuery =
				"SELECT COUNT(DISTINCT entity.\"Id\") as TotalCount,d.\"Id\"," +
				" COUNT(DISTINCT entity2.\"Id\") as \"ReadCount\" " +
				" FROM public.\"DocumentDirectories\" AS d " +
				" " +
				"LEFT JOIN public.\"Documents\" AS entity " +
				" ON entity.\"DirectoryId\" = d.\"Id\" " +
				recentJoin +
				" " +
				" LEFT JOIN public.\"UserReads\" AS ur " +
				" ON ur.\"EntityId\" = d.\"Id\" AND ur.\"Type\"=:dirType " +
				" AND ur.\"UserId\"=:ownerId" +
				" LEFT JOIN public.\"Documents\" AS entity2 " +
				" ON entity2.\"DirectoryId\" = d.\"Id\" AND entity2.\"Timestamp\">ur.\"Timestamp\" " +
				totalRecentJoin +
				" " +
				" {0} " +
				"GROUP BY d.\"Id\"";

			var condition = new List<string>();
			parameters.Add(":dirType",
				(int)EntityTypes.Directory);
			if (request.DirectoryIds.FastAny())
			{
				condition.Add("d.\"Id\" IN (" + string.Join(",", request.DirectoryIds) + ")");
			}

			// Filtering entity.OwnerId in WHERE after a LEFT JOIN drops directories that hold none
			// of this owner's documents instead of reporting zero.
			if (request.OwnerId.HasValue)
			{
				parameters.Add(":ownerId",
					request.OwnerId);
				condition.Add("entity.\"OwnerId\" = :ownerId");
			}
			else
			{
				// This form counts all documents per directory, without the read-marker join.
				sqlQuery =
					"SELECT COUNT(entity.\"Id\") as TotalCount,d.\"Id\"" +
					" FROM public.\"DocumentDirectories\" AS d " +
					" " +
					"LEFT JOIN public.\"Documents\" AS entity " +
					" ON entity.\"DirectoryId\" = d.\"Id\" " + recentJoin +
					"  {0} " +
					"GROUP BY d.\"Id\"";
				parameters.Add(":ownerId",
					-1);
			}

			parameters.Add(":accessModifier",
				FileAccessModifier.Public);

			if (request.Id != null)
			{
				parameters.Add(":id",
					request.Id);
				condition.Add("entity.\"Id\" = :id");
			}

			if (!string.IsNullOrEmpty(request.Like))
			{
				parameters.Add(
					":like",
					"%" + request.Like + "%");
				// Plain LIKE here is case-sensitive, unlike the ILike used by GetCondition.
				condition.Add(
					"(entity.\"Name\" LIKE :like OR entity.\"Description\" LIKE :like)");
			}

			using var connection = this.GetConnection();
			var where = SqlHelper.GetWhere(condition, " AND ");
			var sql = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);
			return connection.Query<Counters>(
				sql,
				parameters).ToList();
		}

		/// <summary>
		/// The get not excluded document join.
		/// </summary>
		/// <param name="alias">The alias.</param>
		/// <returns>The excluded document join.</returns>
		private static string GetNotExcludedDocumentJoin(string alias)
		{
			// The fragment starts with AND so it extends the ON clause of the join just before it;
			// for example, alias 'entity2' tests entity2."Id". It needs :excludedUserId to be
			// bound.
			return
				"AND NOT EXISTS (SELECT 1 FROM public.\"UserAccessExcludes\" uae " +
				"WHERE uae.\"EntityId\" = " + alias + ".\"Id\" AND uae.\"UserId\" = :excludedUserId " +
				$"AND uae.\"EntityType\" = {(int)EntityTypes.Document})";
		}

		/// <summary>
		/// Asynchronous count using the same filters as GetDocuments.
		/// </summary>
		public async Task<long> Count(GetDocument request)
		{
			return await this.GetCount(request);
		}

		/// <summary>
		/// Blocks on the task's Result, so errors arrive wrapped in an AggregateException.
		/// </summary>
		public long CountSearch(GetDocument request)
		{
			return this.GetCount(request).Result;
		}

		/// <summary>
		/// Counts with the same GetCondition filters as GetLocal, always allowing the lower-case
		/// file-type filter, and with no ordering or paging. The Files join is needed because
		/// filters may test f.
		/// </summary>
		private async Task<long> GetCount(GetDocument request)
		{
			var p = new DynamicParameters();
			var condition = GetCondition(
				request,
				p,
				out var queryPrefix,
				optimizeFileTypeFilter: true);
			var query = queryPrefix + "SELECT COUNT(entity.\"Id\")   FROM public.\"Documents\" AS entity   " +
			            "LEFT JOIN public.\"Files\" f " +
			            " ON f.\"Id\" = entity.\"FileId\" AND (f.\"AccessModifier\" <= :accessModifier)" +
			            " {0}";

			using var connection = await this.GetConnectionAsync().ConfigureAwait(false);

			var where = SqlHelper.GetWhere(condition, " AND ");
			var fullQuery = string.Format(CultureInfo.InvariantCulture, query, where);

			return await connection.ExecuteScalarAsync<long>(
				fullQuery,
				p,
				commandType: CommandType.Text).ConfigureAwait(false);
		}

		/// <summary>
		/// Exact-name check through the stored hash, so names that differ only in letter case count
		/// as different.
		/// </summary>
		public bool IsExistsInDirectory(long directoryId, string name)
		{
			return this.GetIdByName(directoryId, name) != null;
		}

		/// <summary>
		/// Recomputes the hash that Save stores and returns the first matching Id, or null.
		/// </summary>
		public long? GetIdByName(long directoryId, string name)
		{
			var hash = GetItemHash(directoryId, name);
			var sql = "SELECT \"Id\" FROM public.\"Documents\" " +
			          " where (\"DirectoryId\"=:directoryId AND \"Hash\"=:hash) LIMIT (1)";

			using var connection = this.GetConnection();
			return connection.ExecuteScalar<long?>(
				sql,
				new
				{
					directoryId,
					hash
				},
				commandType: CommandType.Text);
		}

		/// <summary>
		/// Case-insensitive lookup that skips rows flagged IsDeleted, with a NULL flag counting as
		/// not deleted. When several names match, an exact-case match wins, then the lowest Id. A
		/// null or empty name returns null without a query.
		/// </summary>
		public long? GetIdByNameIgnoreCase(long directoryId, string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}

			var sql = "SELECT \"Id\" FROM public.\"Documents\" " +
				"WHERE \"DirectoryId\" = :directoryId AND lower(\"Name\") = lower(:name) " +
				"AND COALESCE(\"IsDeleted\", false) = false " +
				"ORDER BY (\"Name\" = :name) DESC, \"Id\" LIMIT 1";

			using var connection = GetConnection();
			return connection.ExecuteScalar<long?>(
				sql,
				new
				{
					directoryId,
					name
				},
				commandType: CommandType.Text);
		}

		/// <summary>
		/// Searches the four file columns of Documents and then the version rows. With no ORDER BY,
		/// which row is picked when several documents match is not defined.
		/// </summary>
		public long? GetDocumentIdByFileId(long fileId)
		{
			const string sql =
				"SELECT \"DocumentId\" FROM " +
				"(SELECT d.\"Id\" AS \"DocumentId\" FROM public.\"Documents\" d " +
				"WHERE d.\"FileId\" = :fileId OR d.\"OriginalFileId\" = :fileId OR d.\"PreviewFileId\" = :fileId " +
				"OR d.\"OfflineFileId\" = :fileId " +
				"UNION ALL SELECT dv.\"DocumentId\" FROM public.\"DocumentVersions\" dv WHERE dv.\"FileId\" = :fileId) AS result " +
				"LIMIT 1";

			using var connection = GetConnection();
			return connection.ExecuteScalar<long?>(
				sql,
				new
				{
					fileId
				},
				commandType: CommandType.Text);
		}

		/// <summary>
		/// For each requested file, one document is chosen by role: current file first, then
		/// original, preview and offline file, and finally version rows. For example, file 10 that
		/// is the current file of document 1 and a version of document 2 maps to 1. Requested files
		/// with no match are absent from the result.
		/// </summary>
		public Dictionary<long, long?> GetDocumentIdsByFileIds(List<long> fileIds)
		{
			if (fileIds == null || fileIds.Count == 0)
			{
				return new Dictionary<long, long?>();
			}

			const string sql =
				@"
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

			using var connection = GetConnection();
			// Rows map to the tuple by column position: FileId, then DocumentId.
			var rows = connection.Query<(long FileId, long DocumentId)>(
				sql,
				new { fileIds = fileIds.ToArray() },
				commandType: CommandType.Text).ToList();

			var result = new Dictionary<long, long?>();
			foreach (var row in rows)
			{
				// Rows with a FileId of zero or less are left out of the dictionary.
				if (row.FileId > 0)
				{
					result[row.FileId] = row.DocumentId;
				}
			}

			return result;
		}

		/// <summary>
		/// Deletes inactive version records except active edit-session versions.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="fileIds">The candidate file ids.</param>
		/// <returns>Rows matching deleted version records.</returns>
		public ICollection<DocumentVersion> DeleteVersions(
			long docId,
			IReadOnlyCollection<long> fileIds)
		{
			// Only main rows among the candidates are deleted, never the document's current file
			// and never one still referenced by an unsaved edit session. Candidates failing these
			// tests are kept without notice. RETURNING yields the deleted rows for
			// DeleteVersionsWithRevisions, which also removes their revision rows.
			const string sql =
				"DELETE FROM public.\"DocumentVersions\" AS dv " +
				"USING public.\"Documents\" AS doc " +
				"WHERE dv.\"DocumentId\" = :docId AND dv.\"FileId\" = ANY(:fileIds) " +
				"AND dv.\"RevisionId\" IS NULL " +
				"AND doc.\"Id\" = dv.\"DocumentId\" AND dv.\"FileId\" <> doc.\"FileId\" " +
				"AND NOT " + VersionInEditSessionCondition + "RETURNING " + DeletedVersionColumns;
			return DeleteVersionsWithRevisions(docId, fileIds, sql);
		}

		public ICollection<DocumentVersion> DeleteRotatedVersions(
			long docId,
			IReadOnlyCollection<long> fileIds)
		{
			// Works like DeleteVersions but also keeps rows that have a Name, so only unnamed
			// versions are removed.
			const string sql =
				"DELETE FROM public.\"DocumentVersions\" AS dv " +
				"USING public.\"Documents\" AS doc " +
				"WHERE dv.\"DocumentId\" = :docId AND dv.\"FileId\" = ANY(:fileIds) " +
				"AND dv.\"RevisionId\" IS NULL AND dv.\"Name\" IS NULL " +
				"AND doc.\"Id\" = dv.\"DocumentId\" AND dv.\"FileId\" <> doc.\"FileId\" " +
				"AND NOT " + VersionInEditSessionCondition + "RETURNING " + DeletedVersionColumns;
			return DeleteVersionsWithRevisions(docId, fileIds, sql);
		}

		/// <summary>
		/// Gets rotation versions.
		/// </summary>
		/// <param name="docId">Document id.</param>
		/// <returns>Version records.</returns>
		public List<DocumentVersion> GetRotationVersions(long docId)
		{
			// Returns main rows only, with Name and without a Files join, so versions whose file
			// row is gone still appear.
			const string sql =
				"SELECT dv.\"DocumentId\" AS \"Id\", dv.\"FileId\", dv.\"Number\", " +
				"dv.\"Timestamp\" AS \"Date\", dv.\"Name\", d.\"FileId\" AS \"CurrentFileId\" " +
				"FROM public.\"DocumentVersions\" AS dv " +
				"INNER JOIN public.\"Documents\" AS d ON d.\"Id\" = dv.\"DocumentId\" " +
				"WHERE dv.\"DocumentId\" = :docId AND dv.\"RevisionId\" IS NULL";
			using (var connection = this.GetConnection())
			{
				return connection.Query<DocumentVersion>(sql, new { docId }).ToList();
			}
		}

		/// <summary>
		/// Gets ids of documents that have non-latest history versions.
		/// </summary>
		/// <param name="afterDocumentId">Exclusive lower document id bound.</param>
		/// <param name="batchSize">Maximum number of rows to return.</param>
		/// <returns>Document ids in ascending order.</returns>
		public IReadOnlyList<long> GetDocumentIdsWithHistory(
			long afterDocumentId,
			int batchSize)
		{
			// Keyset paging: pass 0 first, then the last id of each batch. For example,
			// afterDocumentId 0 and batchSize 100 return the 100 lowest document ids that have
			// more than one main version.
			const string sql =
				"SELECT dv.\"DocumentId\" " +
				"FROM public.\"DocumentVersions\" AS dv " +
				"WHERE dv.\"DocumentId\" > :afterDocumentId AND dv.\"RevisionId\" IS NULL " +
				"GROUP BY dv.\"DocumentId\" " +
				"HAVING COUNT(*) > 1 " +
				"ORDER BY dv.\"DocumentId\" " +
				"LIMIT :batchSize";

			using (var connection = GetConnection())
			{
				return connection.Query<long>(
					sql,
					new { afterDocumentId, batchSize }).ToList();
			}
		}

		/// <summary>
		/// Deletes versions and their preview links under the document lock.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="fileIds">The candidate file ids.</param>
		/// <param name="deleteVersions">The version delete SQL.</param>
		/// <returns>The deleted version rows.</returns>
		private ICollection<DocumentVersion> DeleteVersionsWithRevisions(
			long docId,
			IReadOnlyCollection<long> fileIds,
			string deleteVersions)
		{
			// An empty candidate list returns without opening a connection.
			if (!fileIds.FastAny())
			{
				return new List<DocumentVersion>(0);
			}

			using (var connection = GetConnection())
			using (var transaction = connection.BeginTransaction())
			{
				// The advisory lock makes this wait for LinkVersion and TryCommitVersion. FOR
				// UPDATE also locks the document row, so its FileId cannot change before the
				// delete compares against it.
				connection.Execute(
					"SELECT pg_advisory_xact_lock(:docId)",
					new { docId },
					transaction);
				connection.Execute(
					"SELECT 1 FROM public.\"Documents\" WHERE \"Id\" = :docId FOR UPDATE",
					new { docId },
					transaction);
				var deleted = connection.Query<DocumentVersion>(
					deleteVersions,
					new
					{
						docId,
						fileIds = fileIds.ToArray()
					},
					transaction).ToList();
				// Revision rows whose RevisionId is a deleted main FileId are removed too, then
				// the preview links of every deleted file, main or revision. The Files rows
				// themselves stay, and the returned FileIds tell the caller which files lost their
				// version rows.
				if (deleted.Count > 0)
				{
					var deletedIds = deleted.Select(x => x.FileId).ToArray();
					deleted.AddRange(connection.Query<DocumentVersion>(
						"DELETE FROM public.\"DocumentVersions\" AS dv " +
						"WHERE dv.\"DocumentId\" = :docId AND dv.\"RevisionId\" = ANY(:deletedIds) " +
						"RETURNING " + DeletedVersionColumns,
						new { docId, deletedIds },
						transaction));
					var deletedFileIds = deleted.Select(x => x.FileId).ToArray();
					connection.Execute(
						"DELETE FROM public.\"FilePreviewLinks\" " +
						"WHERE \"FileId\" = ANY(:deletedIds);",
						new { deletedIds = deletedFileIds },
						transaction);
				}
				// Returns main rows first, then revision rows, all deleted in this one
				// transaction.
				transaction.Commit();
				return deleted;
			}
		}

		/// <summary>
		/// Gets requested version ids still referenced by an open editor drop session.
		/// </summary>
		/// <param name="docId">The document id.</param>
		/// <param name="fileIds">The candidate file ids.</param>
		/// <returns>The protected file ids.</returns>
		public IReadOnlyCollection<long> GetVersionsInEditSession(
			long docId,
			IReadOnlyCollection<long> fileIds)
		{
			// Returns the subset of candidate main versions that DeleteVersions would keep because
			// an unsaved edit session points at them or at one of their revisions.
			if (!fileIds.FastAny())
			{
				return Array.Empty<long>();
			}

			const string sql =
				"SELECT dv.\"FileId\" FROM public.\"DocumentVersions\" AS dv " +
				"WHERE dv.\"DocumentId\" = :docId AND dv.\"FileId\" = ANY(:fileIds) " +
				"AND dv.\"RevisionId\" IS NULL AND " + VersionInEditSessionCondition;

			using (var connection = GetConnection())
			{
				return connection.Query<long>(
					sql,
					new
					{
						docId,
						fileIds = fileIds.ToArray()
					}).ToList();
			}
		}

		public bool Delete(long id)
		{
			using (var connection = GetConnection())
			{
				// Runs as one batch; the result is the total affected rows over all statements, so
				// true does not prove the document row itself existed.
				// The preview files and links of the document's files go first, while its rows still
				// name those files.
				const string files = "(SELECT \"FileId\" FROM public.\"Documents\" WHERE \"Id\" = :id " +
				                     "UNION SELECT \"FileId\" FROM public.\"DocumentVersions\" WHERE \"DocumentId\" = :id)";
				// Only preview Files rows are removed here; the document's own file and its
				// version files stay in Files.
				const string sql = "DELETE FROM public.\"Files\" WHERE \"Id\" IN " +
				                   "(SELECT \"PreviewFileId\" FROM public.\"FilePreviewLinks\" WHERE \"FileId\" IN " + files + "); " +
				                   "DELETE FROM public.\"FilePreviewLinks\" WHERE \"FileId\" IN " + files + "; " +
				                   "DELETE FROM public.\"Documents\" WHERE \"Id\" =:id; " +
				                   "DELETE FROM public.\"DocumentVersions\" WHERE \"DocumentId\" = :id; ";
				var result = connection.Execute(
					sql,
					new
					{
						id
					}, commandType: CommandType.Text);
				return result > 0;
			}
		}

		/// <summary>
		/// Reassigns every listed document in one statement; an empty list does nothing.
		/// </summary>
		public void ChangeOwner(List<long> ids, long ownerId)
		{
			if (!ids.FastAny())
			{
				return;
			}

			var sql =
				"UPDATE public.\"Documents\"" +
				" SET \"OwnerId\"=:ownerId" +
				" WHERE \"Id\" IN (" + string.Join(",", ids) + ")";

			using (var connection = GetConnection())
			{
				connection.Query(
					sql,
					new
					{
						ownerId
					});
			}
		}

		/// <summary>
		/// Counts documents whose owner belongs to the customer, by Timestamp in a half-open range.
		/// Documents without a matching user row are not counted, and a null to leaves the range
		/// open.
		/// </summary>
		public int GetDocumentsCount(int customerId, DateTime from, DateTime? to)
		{
			var condition = new List<string>();
			condition.Add("u.\"CustomerId\" = :customerId");
			condition.Add("d.\"Timestamp\" >= :from");
			if (to.HasValue)
			{
				condition.Add("d.\"Timestamp\" < :to");
			}

			var sql =
				"SELECT COUNT(*) FROM public.\"Documents\" d " +
				" JOIN public.\"Users\" u ON d.\"OwnerId\" = u.\"Id\" " +
				" " +
				SqlHelper.GetWhere(condition, " AND ");

			using (var connection = GetConnection())
			{
				return connection
					.ExecuteScalar<int>(
						sql,
						new
						{
							customerId,
							from,
							to
						},
						commandType: CommandType.Text);
			}
		}

		/// <summary>
		/// Counts Files rows the same way, by their own owner and Timestamp, whether or not a
		/// document uses them.
		/// </summary>
		public int GetFilesCount(int customerId, DateTime from, DateTime? to)
		{
			var condition = new List<string>();
			condition.Add("u.\"CustomerId\" = :customerId");
			condition.Add("f.\"Timestamp\" >= :from");
			if (to.HasValue)
			{
				condition.Add("f.\"Timestamp\" < :to");
			}

			var sql =
				"SELECT COUNT(*) FROM public.\"Files\" f " +
				" JOIN public.\"Users\" u " +
				" ON f.\"OwnerId\" = u.\"Id\" " +
				" " +
				SqlHelper.GetWhere(condition, " AND ");

			using (var connection = GetConnection())
			{
				return connection
					.ExecuteScalar<int>(
						sql,
						new
						{
							customerId,
							from,
							to
						},
						commandType: CommandType.Text);
			}
		}
	}
}
