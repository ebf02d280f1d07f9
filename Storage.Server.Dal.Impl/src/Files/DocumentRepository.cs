/*
 * Reads and writes document rows in a SQL Server database through Dapper, along with their version
 * links, favorite and read markers, and usage counts. Save inserts or updates each document, and
 * GetIdByName finds a document by the same directory-and-name hash that Save uses by default. Get
 * and Count turn a GetDocument request into WHERE conditions, add access-rights, directory-type,
 * search and paging clauses, and run one query. Every public method opens its own connection from
 * the base class and disposes it before returning, so no state is shared between calls.
 */
using System;
using System.Data;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Impl.Files
{
    public sealed partial class DocumentRepository : RepositoryBase, IDocumentRepository
    {
        /// <summary>
        /// Passes the named connection constant to the base class, which every method then uses
        /// through GetConnection.
        /// </summary>
        public DocumentRepository():base(ConstsRepositories.StorageServerConnection)
        {
            
        }
        
        /// <summary>
        /// Writes each item in turn and returns the same list, with new items' Id filled in. Each
        /// statement runs on its own, so a failure partway through leaves the earlier items already
        /// written.
        /// </summary>
        public List<DocumentInfo> Save(List<DocumentInfo> documentInfoCollection, bool isTemporary = false)
        {
            ArgumentNullException.ThrowIfNull(documentInfoCollection, nameof(documentInfoCollection));
            // The insert is skipped when the directory already holds a row with the same Hash, and
            // the trailing SELECT returns that row's Id either way. Saving an existing name into
            // the same directory therefore hands back the existing Id and does not create a
            // duplicate.
            const string insSql = @"INSERT INTO [dbo].[Documents]
				   ([FileId]
				   ,[Name],[Hash]
				   ,[DirectoryId]				   
				   ,[Date]
				   ,[Description]
				   ,[Status]
				   ,[Type]
				   ,[OriginalFileId]
				   ,[PreviewFileId],[OfflineFileId],[OwnerId])
			 SELECT 
				   @FileId
				   ,@Name,@Hash
				   ,@DirectoryId				   
				   ,@Date
				   ,@Description
				   ,@Status
				   ,@Type
				   ,@OriginalFileId
				   ,@PreviewFileId
                   ,@OfflineFileId,@OwnerId
                    WHERE Not exists(SELECT top 1 1 FROM [dbo].[Documents] d with(nolock) WHERE d.Hash=@Hash AND [DirectoryId]=@DirectoryId);
                    SELECT top 1 Id FROM [dbo].[Documents] d with(nolock) WHERE  d.Hash=@Hash AND [DirectoryId]=@DirectoryId";
           
            // Refreshes Timestamp with the UTC server time on every update. Readers such as
            // GetCountGroup compare this Timestamp with read times.
            const string updSql = @"UPDATE [dbo].[Documents]
					   SET [FileId] = @FileId
						  ,[Name] = @Name,[Hash]=@Hash
						  ,[DirectoryId] = @DirectoryId						  
						  ,[Timestamp] = GETUTCDATE()
						  ,[Description] = @Description
						  ,[Status] = @Status
						  ,[Type] = @Type
						  ,[OriginalFileId]=@OriginalFileId
						  ,[PreviewFileId]=@PreviewFileId,[OfflineFileId]=@OfflineFileId,[OwnerId]=@OwnerId
					  WHERE [Id]=@Id";
          
            
            using (var conn = GetConnection())
            {
                foreach (var item in documentInfoCollection)
                {
                    var name = item.Name;
                    var directoryId = item.DirectoryId;
                    // A missing hash defaults to a SHA-1 of directory and name, which is the key
                    // that the insert's duplicate check and GetIdByName rely on.
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        item.Hash = GetItemHash(directoryId, name);   
                    }
                    
                    // When OriginalFileId is null it falls back to FileId, so a new document
                    // counts as its own original.
                    var query = new {                         
                        item.Id
                        ,item.Hash
                        ,item.Description
                        , Name=name, item.FileId, item.Date, item.DirectoryId
                        , Status = item.Status
                        , Type = (int)item.Type,
                        OriginalFileId = item.OriginalFileId ?? item.FileId,
                        PreviewFileId=item.PreviewFileId,
                        OfflineFileId=item.OfflineFileId,
                        OwnerId=item.OwnerId
                    };
                    // An Id of 0 marks a new document. Any other Id is treated as an existing row
                    // and updated in place.
                    if (item.Id == 0)
                        
                        item.Id = conn.ExecuteScalar<long>(insSql, query);
                    else
                    {
                        conn.Execute(updSql, query);
                    }
                    
                }
            }
            
            return documentInfoCollection;
        }
        
        /// <summary>
        /// Builds the hash input as "{directoryId}_{name}". For example, directory 5 and name
        /// "a.pdf" hash the text "5_a.pdf", so the same name in another directory gives a different
        /// hash.
        /// </summary>
        private static string GetItemHash(long itemDirectoryId, string name) =>
            StringHelper.GetSha1Hash($"{itemDirectoryId}_{name}");
        
        /// <summary>
        /// Returns null when the id matches no document, through FirstOrDefault on the list
        /// overload.
        /// </summary>
        public DocumentInfo GetUserReads(long userId, long id)
        {
            return GetUserReads(userId, new List<long>() { id }).FirstOrDefault();
        }

        public List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids)
        {
            // Returns early on an empty sequence, so no query runs with an empty IN list. A null
            // ids argument throws from Any.
            if (!ids.Any())
            {
                return new List<DocumentInfo>(0);
            }

            // Favorite and Read are taken from the ids of the current user's favorite and read
            // rows, so each is null when the user has no such row for the document.
            const string sql = @"SELECT doc.[Id]
						  ,doc.[FileId],doc.[Hash]
						  ,doc.[Name]
						  ,doc.[DirectoryId]
						  ,doc.[Timestamp]
						  ,doc.[Date]
						  ,doc.[Description]
						  ,doc.[Status]
						  ,doc.[Type]
						  ,doc.[OriginalFileId]
						  ,doc.[PreviewFileId], doc.[OfflineFileId]
						  ,uf.Id as Favorite
						  ,ur.Id as [Read]
						  ,f.Size as [Size], doc.[OwnerId]
						  ,f.[MimeType] as [MimeType]
						  ,[of].[MimeType] as [OriginalMimeType]
					  FROM [dbo].[Documents] doc WITH(nolock) 
					  LEFT JOIN [dbo].[Files] f WITH(nolock) ON f.Id=doc.FileId
				      LEFT JOIN [dbo].[UserFavorites] uf WITH(nolock)
				          ON uf.[EntityId] = doc.[Id] AND uf.[Type] = @type AND uf.[UserId] = @userId
					  LEFT JOIN [dbo].[Files] [of] WITH(nolock)
					      ON [of].Id=doc.[OriginalFileId]
					  LEFT JOIN [dbo].[UserReads] ur WITH(nolock) 
					      ON ur.[EntityId] = doc.[Id] AND ur.[Type] = @type AND ur.[UserId] = @userId
					  WHERE doc.[Id] IN @ids";

            using (var conn = GetConnection())
            {
                // Dapper expands the enumerable ids into a parameter list for the IN clause.
                return conn.Query<DocumentInfo>(sql, new { userId, type = 2, ids}).ToList();
            }
        }

        /// <summary>
        /// Builds a paged listing query in two formatting passes. The first pass fills TOP, extra
        /// joins, ORDER BY and OFFSET, and leaves a literal "{0}" so the second pass can insert the
        /// WHERE clause once all conditions are known.
        /// </summary>
        public List<DocumentInfo> Get(GetDocument request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            //The base query.
            const string basedQuery = @"SELECT {0} entity.[Id]
						  ,entity.[FileId],entity.[Hash]
						  ,entity.[Name]
						  ,entity.[DirectoryId]
						  ,entity.[Timestamp]
						  ,entity.[Date]
						  ,entity.[Description]
						  ,entity.[Status]
						  ,entity.[Type]
						  ,entity.[OriginalFileId]
						  ,entity.[PreviewFileId], entity.[OfflineFileId],entity.[OwnerId]
					      ,uf.Id AS Favorite
						  ,ur.Id AS [Read]
						  ,f.Size AS [Size]
						  ,f.[MimeType] AS [MimeType]
						  ,[of].[MimeType] as [OriginalMimeType]
						FROM [dbo].[Documents] entity with(nolock) LEFT JOIN [dbo].[Files] f with(nolock) ON f.Id = entity.FileId AND (f.[AccessModifier] <= @accessModifier) LEFT JOIN [dbo].[UserFavorites] uf with(nolock) ON uf.EntityId = entity.Id AND uf.Type = @type and uf.UserId=@userId
						LEFT JOIN [dbo].[UserReads] ur with(nolock) ON ur.EntityId = entity.Id AND ur.Type = @type AND ur.UserId = @userId
					    LEFT JOIN [dbo].[Files] [of] with(nolock)  on [of].Id=entity.[OriginalFileId]{1}{2}{3}{4}";
            
            string top = "";
            long offset = request.Offset ?? 0;
            // Without a size, at most 1000 rows are returned.
            long size = request.Size ?? 1000;

            //Conditions of listing.
            List<string> conditions = new List<string>();
            
            //Conditions of listing.
            var accessConds = new List<string>();
            string selectQuery;
            string orderQueryField;
            var orderQueryOrder = "DESC";
            string limitSuffix = string.Empty;
            string leftJoinFile = string.Empty;
            // For a non-admin user, or any user running a Like search, documents are limited to
            // the user's own. That limit is later ORed with the access-rights conditions from
            // SqlHelper, so a document also passes when a document or directory right allows it.
            if (request?.User != null)
            {
                if (!request.User.IsAdmin() || !string.IsNullOrEmpty(request.Like))
                {
                    accessConds.Add("entity.OwnerId=@userId");
                }

                var documentCond = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Document);
                var directoryCond =
                    SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory, "entity.[DirectoryId]");

                if (!string.IsNullOrEmpty(documentCond))
                    accessConds.Add(documentCond);
              
                if (!string.IsNullOrEmpty(directoryCond))
                    accessConds.Add(directoryCond);
            }

            orderQueryField = "entity.[Date]";
            orderQueryOrder = "DESC";
            // A SortOrder of 0 leaves the direction empty, which SQL Server treats as ascending.
            // Null or any other value keeps DESC.
            if (request.SortOrder != null)
            {
                if (request.SortOrder == 0)
                    orderQueryOrder = "";
            }

            leftJoinFile = string.Empty;
            // Enum.Parse is case-sensitive and throws on a name that is not a DocumentSortField
            // member. A parsed member that no case handles keeps the default of ordering by Date.
            if (!string.IsNullOrEmpty(request.SortField))
                switch (
                    (DocumentSortField)Enum.Parse(typeof(DocumentSortField),
                        request
                            .SortField)) //Sorting depending on the required sort field.
                {
                    case DocumentSortField.Owner:
                        // Sorting by owner needs the Users and Contacts joins to reach FullName.
                        // This join string fills the second placeholder, which is empty for every
                        // other sort.
                        leftJoinFile = " LEFT JOIN [dbo].[Users] [u] with(nolock)  on [u].Id=entity.[OwnerId] " +
                                      " LEFT JOIN [dbo].[Contacts] [c] with(nolock)  on [c].Id=u.[ContactId] ";

                        orderQueryField = "c.[FullName]";
                        break;
                    case DocumentSortField.Date:
                        orderQueryField = "entity.[Date]";
                        break;
                    case DocumentSortField.Timestamp:
                        orderQueryField = "entity.[Timestamp]";
                        break;
                    case DocumentSortField.Id:
                        orderQueryField = "entity.[Id]";
                        break;
                    case DocumentSortField.Name:
                        orderQueryField = "entity.[Name]";
                        break;
                    case DocumentSortField.Size:
                        orderQueryField = "f.[Size]";
                        break;
                    case DocumentSortField.MimeType:
                        orderQueryField = "f.[MimeType]";
                        break;
                }

            // The first page uses TOP and later pages use OFFSET/FETCH, for which ORDER BY is
            // always present. For example, Offset 40 and Size 20 give " OFFSET 40 ROWS FETCH NEXT
            // 20 ROWS ONLY", while Offset null and Size null give " TOP(1000)".
            if (offset == 0)
            {
                //If you need a TOP.
                top = $" TOP({size})";
            }
            else
            {
                //If you need a OFFSET.
                limitSuffix = $" OFFSET {offset} ROWS FETCH NEXT {size} ROWS ONLY";
            }

            selectQuery = string.Format(basedQuery, top, leftJoinFile, "{0}", $" ORDER BY {orderQueryField} {orderQueryOrder} ",
                limitSuffix);

            var parameters = new DynamicParameters();
            parameters.Add("@type", 2);
            // @userId is added even when there is no user, so conditions that reference it compare
            // against NULL and match nothing.
            parameters.Add("@userId", request?.User?.Id);
           
            if (request.FileIds is { Length: > 0 })
            {
                var fileIds = string.Join(",", request.FileIds);
                // A listed file id matches whether it is the document's current, original or
                // preview file.
                conditions.Add($"(entity.[FileId] IN ({fileIds}) OR entity.[OriginalFileId] IN ({fileIds}) OR entity.[PreviewFileId] IN ({fileIds}))");
            }
            
            // The directory-type, directory-list and single-directory conditions are ORed
            // together. For example, Favorites with DirectoryId 7 returns favorites plus
            // everything in directory 7, and that group is ANDed with the rest.
            var dirConds = new List<string>();
            if (request.DirectoryType != null)
            {
                switch (request.DirectoryType.Value)
                {
                    //Get favorites of current user.
                    case DirectoryType.Favorites:
                        parameters.Add("@DocumentType", (int)EntityTypes.Document);
                        dirConds.Add(
                            $"entity.[id] IN (SELECT uf.[EntityId] FROM [dbo].[UserFavorites] uf with(nolock) WHERE uf.[UserId]=@userId AND uf.[Type]=@DocumentType)");
                        break;
                    //Get files has shared to current user.
                    case DirectoryType.Shared:
                        // Without a user no Shared condition is added, so this directory type then
                        // puts no limit on the listing.
                        if (request.User == null)
                            break;
                        // SqlHelper builds the id subquery and adds whatever parameters it needs
                        // to the same DynamicParameters. The following condition drops the user's
                        // own documents from the shared view.
                        string entityIdsCond = SqlHelper.GetSharedEntityIds(request.User, parameters);
                        dirConds.Add($"(entity.[id] IN ({entityIdsCond}))");
                        conditions.Add("entity.[OwnerId] <>@userId");
                        break;
                    case DirectoryType.LastDocuments:

                        parameters.Add("@DocumentType", (int)EntityTypes.Document);
                        dirConds.Add($"entity.[id] IN (SELECT DISTINCT uf.[EntityId] FROM [dbo].[UserReads] uf with(nolock) WHERE uf.[UserId]=@userId AND uf.[Type]=@DocumentType)");
                        break;
                    //Get shared Directories.
                    case DirectoryType.Own:
                        // Lists the user's own documents that have been shared in at least one
                        // way: a right for another user, any role right, or a shared link whose
                        // LifeTime is one of the listed values.
                        conditions.Add("entity.[OwnerId]=@userId");
                        var hasUAccessRights =
                            $"EXISTS (SELECT TOP 1 1 FROM [dbo].[UserAccessRights] ua with(nolock) WHERE ua.[UserId]<>@userId AND ua.[EntityId]=entity.Id AND ua.[EntityType]=@type)";
                        var hasRolAccessRights =
                            $"EXISTS (SELECT TOP 1 1  FROM [dbo].[RoleAccessRights] ra with(nolock) WHERE ra.[EntityId]=entity.Id AND ra.[EntityType]=@type)";
                        var hasSharedLink =
                            $"EXISTS (SELECT TOP 1 1  FROM [dbo].[SharedLinks] sl with(nolock) WHERE sl.[EntityId]=entity.Id AND sl.[EntityType]=@type  AND sl.[LifeTime] IN(10,11))";
                        dirConds.Add($"({hasUAccessRights} OR {hasRolAccessRights} OR {hasSharedLink})");
                        break;
                }
            }

            if (request.DirectoryIds is { Length: > 0 })
            {
                var directoryIds = string.Join(",", request.DirectoryIds);
                dirConds.Add($"entity.[DirectoryId] IN ({directoryIds})");
            }

            //if directoryId
            if (request.DirectoryId != null)
            {
                parameters.Add("@directoryId", request.DirectoryId);
                dirConds.Add("entity.[DirectoryId] = @directoryId");
            }

            // The list is only wrapped in parentheses when it has entries, so an empty list adds
            // nothing to the AND chain.
            if (dirConds.FastAny())
                conditions.Add($"({SqlHelper.JoinWhere(dirConds, " OR ")})");

            parameters.Add("@accessModifier", FileAccessModifier.Private);

            //if has id (directory).
            if (request.Id != null)
            {
                parameters.Add("@id", request.Id);
                conditions.Add("entity.[id] = @id");
            }

            //Search by LIKE.
            if (!string.IsNullOrEmpty(request.Like))
            {
                // The search text is wrapped in % and matched against name or description as a
                // substring.
                parameters.Add("@like", "%" + request.Like + "%");
                conditions.Add("(entity.[Name] Like @like OR entity.[Description] Like @like)");
            }
            
            //Search by Extension.
            if (!string.IsNullOrEmpty(request.Extension))
            {
                // Matches names that end in "." followed by the extension. For example, "pdf"
                // becomes "%.pdf".
                parameters.Add("@Extension", "%." + request.Extension);
                conditions.Add("(entity.[Name] Like @Extension)");
            }
            

        

            // The access alternatives form one ORed group, so one granted right is enough for a
            // document to pass.
            if (accessConds.FastAny())
                conditions.Add($"({string.Join(" OR ", accessConds)})");

            //Add search by mimetype.
            if (!string.IsNullOrEmpty(request.MimeType))
            {
                parameters.Add("@MimeType", request.MimeType);
                // Filtering on f.MimeType also drops documents whose file row did not join under
                // the access-modifier rule, because their MimeType is null.
                conditions.Add("(f.[MimeType]=@MimeType)");
            }
            //Get the result.
            using (var conn = GetConnection())
            {
                var where = SqlHelper.GetWhere(conditions, " AND ");
                string query = string.Format(CultureInfo.InvariantCulture,  selectQuery, where);
                return conn.Query<DocumentInfo>(query, parameters).ToList();
            }
        }

        /// <summary>
        /// Searching uses the same filters as listing, so Like and Extension in the request drive
        /// the search.
        /// </summary>
        public List<DocumentInfo> Search(GetDocument request)
        {
            return Get(request);
        }

        /// <summary>
        /// Each overload gives GetShortDocumentInfos one condition and a matching parameter object.
        /// </summary>
        public List<DocumentInfo> GetShort(List<long> ids)
        {
            var conditions = new List<string>(1) {"doc.[Id] IN @ids"};
            var parameters = new { ids = ids };
            return GetShortDocumentInfos(conditions, parameters);
        }

        public List<DocumentInfo> GetShort(long directoryId)
        {
            var conditions = new List<string>(1) { "doc.[DirectoryId]=@directoryId" };
            var parameters = new { directoryId = directoryId};
            return GetShortDocumentInfos(conditions, parameters);
        }

        public List<DocumentInfo> GetShort(List<string> hash, long directoryId)
        {
            var conditions = new List<string>(1) { "doc.directoryId=@directoryId AND doc.[Hash] IN (SELECT id FROM @ids)" };
            // Duplicate hashes are removed before they are sent as the ListOfHash table-valued
            // parameter, because anonymous objects compare equal when their values match.
            var ids = hash.Select(x => new {id = x}).Distinct().ToDataTable().AsTableValuedParameter("[dbo].[ListOfHash]");
            var parameters = new {directoryId, ids};
            return GetShortDocumentInfos(conditions, parameters);
        }
        
        /// <summary>
        /// Returns only document and file columns, without the Favorite, Read or OriginalMimeType
        /// values that Get fills.
        /// </summary>
        private List<DocumentInfo> GetShortDocumentInfos(List<string> condition, object p)
        {
            string query =
                @"SELECT doc.[Id]
						  ,doc.[FileId],doc.[Hash]
						  ,doc.[Name]
						  ,doc.[DirectoryId]
						  ,doc.[Timestamp]
						  ,doc.[Date]
						  ,doc.[Description]
						  ,doc.[Status]
						  ,doc.[Type]
						  ,doc.[OriginalFileId]
						  ,doc.[PreviewFileId], doc.[OfflineFileId],doc.[OwnerId] ,f.Size AS [Size]
						  ,f.[MimeType] AS [MimeType]
					  FROM [dbo].[Documents] doc WITH(nolock)
                        LEFT JOIN [dbo].[Files] f with(nolock) ON f.Id = doc.FileId
                        " + SqlHelper.GetWhere(condition, " AND ") + " ";
            
            using (var conn = GetConnection())
            {
                return conn.Query<DocumentInfo>(query, p).ToList();
            }
        }

        public void ChangeType(long id, DocumentType type)
        {
            const string query = @"UPDATE [dbo].[Documents] SET [Type] = @Type  WHERE [Id] = @Id";
            using (var conn = GetConnection())
            {
                // The enum is stored as its integer value, the same way Save writes Type.
                conn.Execute(query, new {id, type = (int)type});
            }
        }

        public void UpdateDocumentSize(long id, long size)
        {
            const string query = @"UPDATE [dbo].[Documents] SET [Size] = @Size  WHERE [Id] = @Id";
            using (var conn = GetConnection())
            {
                conn.Execute(query, new {id, size});
            }
        }

        public List<long> GetVersionsByFileIds(List<long> fileIds)
        {
            // An empty list returns at once, so no query runs with an empty IN list.
            if (!fileIds.FastAny())
            {
                return new List<long>(0);
            }

            // A document appears once for each matching version row, so the result can repeat an
            // id when several of the given files belong to the same document.
            string query = "SELECT  dv.[DocumentId] FROM [dbo].[DocumentVersions] dv with(nolock) WHERE dv.[FileId] IN ("

                                 + string.Join(",", fileIds) + ")";
            
            using (var conn = GetConnection())
            {
                return conn.Query<long>(query).ToList();
            }
        }

        public List<DocumentVersion> GetVersions(long docId)
        {
            // The inner joins leave out version rows whose document or file row no longer exists.
            // Date is the file's Timestamp, and CurrentFileId lets callers see which version the
            // document points to now.
            const string query =
                "SELECT dv.[DocumentId] AS [Id], dv.[FileId], f.[Size], f.[Timestamp] as Date,f.[OwnerId], d.[FileId] as CurrentFileId " +
                "FROM [dbo].[DocumentVersions] dv with(nolock) " +
                @" INNER JOIN [dbo].[Documents] AS d  ON d.[Id] = dv.[DocumentId] 
                INNER JOIN [dbo].[Files] AS f  ON f.[Id] = dv.[FileId]" +
                "WHERE dv.[DocumentId]=@docId";

            using (var conn = GetConnection())
            {
                return conn.Query<DocumentVersion>(query, new { docId}).ToList();
            }
        }

        public void LinkVersion(long fileId, long docId, long? revisionId)
        {
            // Inserts the document-and-file pair only when it is not already linked, so calling
            // this twice does nothing the second time.
            const string query =
                " \n                INSERT INTO [dbo].[DocumentVersions]\n" +
                "				   ([DocumentId],[FileId])\n" +
                "			    SELECT \n" +
                "				   @docId\n" +
                "				   ,@fileId\n                WHERE Not Exists (SELECT TOP 1 1 FROM [dbo].[DocumentVersions] dv with(nolock) WHERE dv.[DocumentId]=@docId AND dv.[FileId]=@fileId)\n            ";
           

            using (var conn = GetConnection())
            {
                conn.ExecuteScalar(query, new {fileId,docId});
            }
        }
            
        
        /// <summary>
        /// Only repoints the document's FileId. It adds no DocumentVersions row; LinkVersion is the
        /// method that records one.
        /// </summary>
        public void ChangeVersion(long fileId, long docId)
        {
            const string query =
              "UPDATE [dbo].[Documents] SET [FileId] = @fileId  WHERE [Id] = @Id";

            using (var conn = GetConnection())
            {
                conn.Execute(query, new { Id = docId, fileId });
            }
        }

        /// <summary>
        /// For each directory id, returns the number of documents in it and the number changed
        /// after the owner's read time for that directory. With no read row, ur.Timestamp is null,
        /// so the second count is 0.
        /// </summary>
        public List<Counters> GetCountGroup(GetDocument request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            const string basedQuery = @"SELECT COUNT(entity.[Id]) as TotalCount,d.Id, COUNT(entity2.[Id])
								FROM @Ids d
                            LEFT JOIN [dbo].[Documents] entity WITH(nolock) ON entity.[DirectoryId] = d.Id
                            LEFT JOIN [dbo].[UserReads] ur WITH(nolock) ON ur.[EntityId] = d.Id AND ur.Type=@dirType AND ur.[UserId]=@ownerId 
                            LEFT JOIN [dbo].[Documents] entity2 WITH(nolock) ON entity2.[DirectoryId] = d.Id  AND entity2.[Timestamp]>ur.[Timestamp]
                    GROUP BY d.[Id]";
            var parameters = new DynamicParameters();
            //Conditions of listing.
            var accessConds = new List<string>();
            parameters.Add("@dirType", (int)EntityTypes.Directory);
            // DirectoryIds is sent as the BigintIdsTable table-valued parameter, so it must not be
            // null; LINQ Select throws on null.
            var ids = request.DirectoryIds.Select(x => new { Id = x }).ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
            parameters.Add("@ids", ids);
            if (request.OwnerId != null)
            {
                parameters.Add("@ownerId", request.OwnerId);
                accessConds.Add("f.[OwnerId] = @ownerId");
            }
            else
            {
                // Without an owner, -1 is passed as @ownerId so the UserReads join still has a
                // value to compare.
                parameters.Add("@ownerId", -1);
            }
            if (true)
            {
                parameters.Add("@accessModifier", FileAccessModifier.Private);
            }
            if (request.Id != null)
            {
                parameters.Add("@id", request.Id);
                accessConds.Add("entity.[Id] = @id");
            }
           
            if (!string.IsNullOrEmpty(request.Like))
            {
                parameters.Add("@like", "%" + request.Like + "%");
                accessConds.Add("(entity.[Name] LIKE @like OR entity.[Description] LIKE @like)");
            }
            using (var conn = GetConnection())
            {
                var query = string.Format(CultureInfo.InvariantCulture, basedQuery);
                return conn.Query<Counters>(query, parameters).ToList();
            }
        }


        /// <summary>
        /// Counts documents under much the same owner, directory, id, Like and access-rights
        /// filters as Get. It adds no paging, sorting or directory-type conditions.
        /// </summary>
        public long Count(GetDocument request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            const string basedQuery = @"SELECT COUNT(entity.[Id]) 
							FROM [dbo].[Documents] entity WITH(nolock)
			                             LEFT JOIN [dbo].[Files] f with(nolock) ON f.[Id] = entity.[FileId] AND (f.[AccessModifier] < @accessModifier)
                         
						{0}";
            var parameters = new DynamicParameters();
            //Conditions of listing.
            var cond=new List<string>();

            if (request?.User != null)
            {
                // Unlike Get, @userId is only bound inside this branch, where the owner condition
                // needs it.
                if (!request.User.IsAdmin() || !string.IsNullOrEmpty(request.Like))
                {
                    cond.Add("entity.OwnerId=@userId");
                    parameters.Add("@userId", request.User.Id);
                }

                var documentCond = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Document);
                var directoryCond =
                    SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory, "entity.[DirectoryId]");

                if (!string.IsNullOrEmpty(documentCond))
                    cond.Add(documentCond);
              
                if (!string.IsNullOrEmpty(directoryCond))
                    cond.Add(directoryCond);
            }

            List<string> conditions = new List<string>();

            using (var conn = GetConnection())
            {
                if (request.DirectoryIds is { Length: > 0 })
                {
                    var directoryIds = string.Join(",", request.DirectoryIds);
                    conditions.Add($"entity.[DirectoryId] IN ({directoryIds})");
                }
                if (request.DirectoryId != null)
                {
                    parameters.Add("@directoryId", request.DirectoryId);
                    conditions.Add("entity.[DirectoryId] = @directoryId");
                }
                if (request.OwnerId != null)
                {
                    parameters.Add("@ownerId", request.OwnerId);
                    conditions.Add("f.[OwnerId] = @ownerId");
                }
                if (true)
                {
                    parameters.Add("@accessModifier", FileAccessModifier.Private);
                }
                if (request.Id != null)
                {
                    parameters.Add("@id", request.Id);
                    conditions.Add("entity.[Id] = @id");
                }
                
                if (!string.IsNullOrEmpty(request.Like))
                {
                    parameters.Add("@like", "%" + request.Like + "%");
                    conditions.Add("(entity.[Name] LIKE @like OR entity.[Description] LIKE @like)");
                }
                // As in Get, the owner limit and the access-rights conditions are ORed together
                // and then ANDed with the other filters.
                if (cond.FastAny())
                    conditions.Add($"({string.Join(" OR ", cond)})");
                var query = string.Format(CultureInfo.InvariantCulture,  basedQuery, SqlHelper.GetWhere(conditions, " AND "));
                // COUNT always yields exactly one row, so First does not throw here.
                return conn.Query<long>(query, parameters).First();
            }
        }

        public long CountSearch(GetDocument request)
        {
            return Count(request);
        }

        public bool IsExistsInDirectory(long directoryId, string fileName)
        {
            return GetIdByName(directoryId, fileName) != null;
        }

        /// <summary>
        /// Looks a document up by the same directory-and-name hash that Save computes by default. A
        /// document saved with an explicit Hash that differs from this value is not found by name.
        /// </summary>
        public long? GetIdByName(long directoryId, string fileName)
        {
            string hash = GetItemHash(directoryId, fileName);
            string hashSha1=StringHelper.GetSha1Hash($"{directoryId}_{fileName}");
            const string query =
                "SELECT TOP 1 [Id] FROM [dbo].[Documents] with(nolock) where ([DirectoryId]=@directoryId AND [hash]=@hash)";
            using (var conn = GetConnection())
            {
                  return conn.ExecuteScalar<long?>(query, new
                  {
                      directoryId,
                      hash,
                      hash2= hashSha1
                  });
            }
        }

        /// <summary>
        /// Вернет true - удалил, false - не удалил
        /// </summary>
        public bool Delete(long id)
        {
            // Also removes the document's version links. The result is true when the two deletes
            // together affect any row.
            const string query=@"DELETE FROM [dbo].[Documents] WHERE [Id] = @id; 
                        DELETE FROM [dbo].[DocumentVersions] WHERE [DocumentId] = @id";
            
            using (var conn = GetConnection())
            {
                return conn.Execute(query, new
                    {
                        id
                    }) > 0;
            }
        }
        /// <summary>
        /// Removes version links by file id, not by document id. The ids are sent as a table-valued
        /// parameter built by ToLongIds.
        /// </summary>
        public bool DeleteVersions(List<long> ids)
        {
            const string query=@"DELETE FROM [dbo].[DocumentVersions] WHERE [FileId] in (SELECT Id FROM @ids)";
            using (var conn = GetConnection())
            {
                return conn.Execute(query, new
                    {
                        ids = ids.ToLongIds(x => x)
                    }) > 0;
            }
        }

        public void ChangeOwner(List<long> ids, long ownerId)
        {
            // Reassigns every listed document to one owner in a single statement. Ids that match
            // no document are ignored.
            const string query =
                @"UPDATE [dbo].[Documents] SET OwnerId=@ownerId WHERE Id IN (SELECT Id FROM @ids)";

            using (var conn = GetConnection())
            {
                conn.Query(query, new
                {
                    ownerId,
                    ids = ids.ToLongIds(x => x)
                });
            }
        }
        
        /// <summary>
        /// Counts documents whose owner belongs to the customer, with the Timestamp range running
        /// from "from" (included) up to but not including "to". When "to" is null the range has no
        /// upper end.
        /// </summary>
        public int GetDocumentsCount(int customerId, DateTime from, DateTime? to)
        {
            var conditions = new List<string>();
            conditions.Add("u.[CustomerId] = @customerId");
            conditions.Add("d.[Timestamp] >= @from");
            if (to.HasValue)
            {
                conditions.Add("d.[Timestamp] < @to");
            }
            string query =
                "SELECT COUNT(*) FROM [dbo].[Documents] d with(nolock) JOIN [dbo].[Users] u with(nolock) ON d.[OwnerId] = u.[Id]  " +
                SqlHelper.GetWhere(conditions, " AND ");

            using (var conn = GetConnection())
            {
                return conn.ExecuteScalar<int>(query, new {customerId, from, to});
            }
        }

        /// <summary>
        /// Uses the same customer and half-open time-range rules as GetDocumentsCount, applied to
        /// Files rows and their owners.
        /// </summary>
        public int GetFilesCount(int customerId, DateTime from, DateTime? to)
        {
            var conditions = new List<string>();
            conditions.Add("u.[CustomerId] = @customerId");
            conditions.Add("f.[Timestamp] >= @from");
            if (to.HasValue)
            {
                conditions.Add("f.[Timestamp] < @to");
            }
            string query =
                "SELECT COUNT(*) FROM [dbo].[Files] f with(nolock) JOIN [dbo].[Users] u with(nolock) ON f.[OwnerId] = u.[Id]  " +
                SqlHelper.GetWhere(conditions, " AND ");

            using (var conn = GetConnection())
            {
                return conn.ExecuteScalar<int>(query, new {customerId, from, to});
            }
        }
        
    }
    
}
