/*
 * Reads and writes directory rows in the DocumentDirectories table, and also touches
 * DirectoryPatterns, DirectoryReads and UserFavorites, through Dapper on a connection opened for
 * each call by GetConnection. Most read methods collect condition fragments in a list, join them
 * with SqlHelper.GetWhere and format the result into a placeholder after the shared _select column
 * list, so every mapped row comes back as a DocumentDirectory. GetHash computes a SHA-1 of the
 * name, combined with the parent id when there is one; Save, Update, ChangeOwner, IsExists and
 * GetExists use it to find same-named directories under one parent. Organization-owned rows are
 * told apart from user-owned rows by a negative OwnerId equal to minus the customer id. Copy turns
 * every pattern row into a new root directory for a user or organization by passing them through
 * Save.
 */
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Storage.Server.Dal.Impl.Files
{
    /// <summary>
    /// репозитрий директорий 
    /// </summary>
    public sealed partial class DocumentDirectoryRepository : RepositoryBase, IDocumentDirectoryRepository
    {
        /// <summary>
        /// Column list shared by most read methods. It stops after the table alias with a trailing
        /// space and no WHERE, so each caller appends a "{0}" placeholder and formats the built
        /// WHERE clause into it. Dapper maps each column by name onto the target type.
        /// </summary>
        private static string _select = @"SELECT entity.[AuthorId],entity.[Color],entity.[Size],entity.[SourceParentId],entity.[Id] ,entity.[Name] ,entity.[Description] ,entity.[ParentId] ,entity.[Order] ,entity.[Type]
						  ,entity.[CustomerId] ,entity.[SendNotification] ,entity.[IconId]		
						  ,entity.[OwnerId],entity.[PatternId],entity.[Timestamp],entity.[IsDeleted], entity.[Hash], entity.[HasRights]
					  FROM [dbo].[DocumentDirectories] entity with(nolock) ";

        /// <summary>
        /// Gives RepositoryBase the storage-server connection setting; every method here opens its
        /// connection through GetConnection from that base.
        /// </summary>
        public DocumentDirectoryRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// вернуть всех родителей
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<DirectoryShortParent> GetParents(List<long> ids)
        {
            // A null or empty list returns an empty list without opening a connection, so an empty
            // IN () list is never built.
            if (ids == null || ids.FastAny() == false)
            {
                return new List<DirectoryShortParent>(0);
            }
            var sqlQuery = @"SELECT entity.[Id] ,entity.[Name] ,entity.[ParentId],entity.[Type],entity.[OwnerId],entity.[AuthorId] FROM [dbo].[DocumentDirectories] entity with(nolock) {0}";

            var conditions = new List<string>();
            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                // One id becomes an equality test, several become an IN list. Because the ids are
                // longs, the text holds only digits and commas, e.g. [5, 9] gives "entity.[Id]
                // IN(5,9)". dynamicParams stays empty because the values are written straight into
                // the SQL.
                if (ids.Count == 1)
                {
                    conditions.Add($"entity.[Id]={ids.FirstOrDefault()}");
                }
                else
                {
                    conditions.Add($@"entity.[Id] IN({string.Join(",", ids)})");
                }

                // The single condition becomes the WHERE clause that string.Format puts into {0}
                // of the query text.
                var where = SqlHelper.GetWhere(conditions, " AND ");
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);
                // Only six columns are selected. Ids with no row are simply absent, and a
                // duplicated id still yields one row, because IN matches each row once.
                var result = con.Query<DirectoryShortParent>(q, dynamicParams, commandType: System.Data.CommandType.Text);
                return result.ToList();
            }
        }

        /// <summary>
        ///обновить список директорий
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public List<DocumentDirectory> Update(List<DocumentDirectory> items)
        {
            // A null list throws. An empty list opens a connection, runs nothing and returns the
            // same empty list.
            ArgumentNullException.ThrowIfNull(items);
            // Only descriptive columns change here; ParentId, OwnerId, Type, CustomerId and
            // HasRights keep their stored values, and Timestamp is set by the server in UTC.
            var sqlQuery = "UPDATE [dbo].[DocumentDirectories] SET [AuthorId]=@AuthorId,[Color]=@Color,[Size]=@Size  ,[Description]=@Description,[Hash]=@Hash,[Name]=@Name,[Timestamp]=GETUTCDATE() ,[IconId]=@IconId ,[SendNotification] = @SendNotification ,[Order]=@Order  WHERE [Id]=@Id";
            using (var con = GetConnection())
            {
                foreach (var item in items)
                {
                    var name = item.Name;
                    var parentId = item.ParentId;
                    // The hash is computed only when the item has none. An item that already
                    // carries a Hash keeps it even if its Name or ParentId changed, so a renamed
                    // item gets a new hash only when Hash is cleared first.
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        var hash = GetHash(name, parentId);
                        item.Hash = hash;
                    }
                    // Each item is a separate statement on the same connection. If one throws, the
                    // items before it are already written.
                    con.Execute(sqlQuery, item);
                }
            }
            // Returns the caller's list, with any missing Hash values now filled in.
            return items;
        }

        /// <summary>
        /// Сменить ID Compaии у пользователя
        /// </summary>
        /// <param name="customerId">Id организации</param>
        /// <param name="userId">Id пользователя</param>
        public void ChangeCustomer(int customerId, long userId)
        {
            // Matches rows on OwnerId alone, so every directory of the user moves to the new
            // customer, including deleted and nested ones.
            var sqlQuery = @"UPDATE  [dbo].[DocumentDirectories] SET  [CustomerId]=@customerId  WHERE [OwnerId]=@userId";
            using (var con = GetConnection())
            {
                con.Execute(sqlQuery, new { customerId, userId });
            }
        }

        /// <summary>
        /// Сохранить или добавить список директорий
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public List<DocumentDirectory> Save(List<DocumentDirectory> items)
        {
            // A null list gives null, not an empty list.
            if (items == null)
            {
                return null;
            }
            // The insert is skipped when the same owner already has a row with the same Hash,
            // meaning the same name under the same parent. This keeps names unique per owner and
            // parent. The trailing SELECT supplies the value that becomes item.Id: 0 when the insert was
            // skipped, which DirectoryService.Save reports as a name conflict.
            var sqlAddQuery = @"INSERT INTO [dbo].[DocumentDirectories]
						   ([AuthorId],[Color],[Name],[Hash],[Size],[SourceParentId]
						   ,[Description]
						   ,[ParentId]
						   ,[Order]
						   ,[IconId]
						   ,[CustomerId]
						   ,[SendNotification]
						   ,[Type],[PatternId],[OwnerId],[HasRights])
					 SELECT
						   @AuthorId,@Color,@Name,@Hash,@Size,@SourceParentId
						   ,@Description
						   ,@ParentId
						   ,@Order
						   ,@IconId
						   ,@CustomerId
						   ,@SendNotification
						   ,@Type,@PatternId,@OwnerId,@HasRights
                        WHERE (NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[DocumentDirectories] dd with(nolock) 
                                                where dd.OwnerId=@OwnerId AND dd.[Hash]=@Hash)); 
                        SELECT CASE WHEN @@ROWCOUNT > 0 THEN SCOPE_IDENTITY() ELSE 0 END;";

            // The update path rewrites ParentId, OwnerId, Type and HasRights, which Update leaves
            // alone. It never changes CustomerId or PatternId.
            var sqlUpdateQuery = @"UPDATE [dbo].[DocumentDirectories] SET [AuthorId]=@AuthorId,[Color]=@Color,[Size]=@Size,[SourceParentId]=@SourceParentId,
						   	[Name]=@Name, [Hash]=@Hash,[OwnerId]=@OwnerId
						   ,[Description]=@Description,[Timestamp]=GETUTCDATE()
						   ,[ParentId]=@ParentId
					       ,[Type]=@Type
					       ,[IconId]=@IconId
					       ,[SendNotification] = @SendNotification,[HasRights]=@HasRights
						   ,[Order]=@Order WHERE [Id]=@Id";
            using (var con = GetConnection())
            {
                foreach (var item in items)
                {
                    var name = item.Name;
                    var parentId = item.ParentId;
                    // The hash must be set before the insert, because the insert's NOT EXISTS
                    // check compares OwnerId and Hash.
                    if (string.IsNullOrEmpty(item.Hash))
                    {
                        var hash = GetHash(name, parentId);
                        item.Hash = hash;
                    }

                    // Id 0 marks a new row; any other Id updates that row in place.
                    // ExecuteScalar<long> converts the identity returned by the trailing SELECT
                    // into the item's Id.
                    if (item.Id == 0)
                    {
                        // добавление
                        item.Id = con.ExecuteScalar<long>(sqlAddQuery, item);
                    }
                    else
                    {
                        // обновление
                        con.Execute(sqlUpdateQuery, item);
                    }
                }
            }
            // Returns the same list, with new Ids and hashes written into the items.
            return items;
        }
        /// <summary>
        /// Получить все корневые директории
        /// </summary>
        /// <returns></returns>
        public List<DocumentDirectory> GetAllRoots()
        {
            // The "{0}" placeholder receives the WHERE clause built below.
            var sqlQuery = _select + " {0} ";

            var conditions = new List<string>();

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                // Selects non-deleted roots of every owner; there is no owner or customer filter.
                conditions.Add($"entity.[ParentId] is null AND entity.[IsDeleted]=0");

                var where = SqlHelper.GetWhere(conditions, " AND ");
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);
                // dynamicParams is empty because the condition holds no parameters.
                var list = con.Query<DocumentDirectory>(q, dynamicParams, commandType: System.Data.CommandType.Text);

                return list.ToList();
            }
        }

        /// <summary>
        /// Рассчитать hash
        /// </summary>
        /// <param name="name"></param>
        /// <param name="parentId"></param>
        /// <returns></returns>
        private static string GetHash(string name, long? parentId)
        {
            // Without a parent the hash covers the name alone; with a parent it covers
            // "name_parentId". For example, "Docs" under parent 42 hashes "Docs_42". Two roots
            // with the same name get the same hash whatever their owner, which is why Save's
            // insert check also compares OwnerId.
            var hash = StringHelper.GetSha1Hash(name);
            if (parentId != null)
            {
                hash = StringHelper.GetSha1Hash($"{name}_{parentId}");
            }
            return hash;
        }

        /// <summary>
        /// Получить список корневых паттернов
        /// </summary>
        /// <returns></returns>
        public List<DocumentDirectory> GetPatterns()
        {
            // Reads every pattern row in Order sequence. Properties of DocumentDirectory that have
            // no column here, such as Hash and OwnerId, keep their defaults, and Id holds the
            // pattern's own id. Copy depends on both points.
            var sqlQuery = @"SELECT [Id]
						  ,[Name]
						  ,[Description]
						  ,[ParentId]
						  ,[Order]
						  ,[Type]  
						  ,[IconId]		 
					  FROM [dbo].[DirectoryPatterns] entity with(nolock)  
					  ORDER By [Order] ";

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();

                var list = con.Query<DocumentDirectory>(sqlQuery, dynamicParams, commandType: System.Data.CommandType.Text);
                return list.ToList();
            }
        }

        ///<inheritdoc/>
        public List<long> GetSharedToMe(User user)
        {
            // A null user gives an empty list and opens no connection.
            if (user == null)
            {
                return new List<long>(0);
            }
            using (var con = GetConnection())
            {
                var dynamicParameters = new DynamicParameters();
                // SqlHelper builds the query text and may add its own parameters to
                // dynamicParameters; @type and @userId are added after it returns, so the query
                // can reference them.
                var sqlQuery = SqlHelper.GetSharedEntityIds(user, dynamicParameters);
                dynamicParameters.Add("@type", (int)EntityTypes.Directory);
                dynamicParameters.Add("@userId", user.Id);
                // Returns the ids of directories that the query finds for this user.
                var list = con.Query<long>(sqlQuery, dynamicParameters, commandType: System.Data.CommandType.Text);
                return list.ToList();
            }
        }

        ///<inheritdoc/>
        public void UpdateShare(List<long> ids, bool hasShare)
        {
            // An empty id list returns without touching the database.
            if (ids.FastAny() == false)
            {
                return;
            }
            // The ids are written as literal numbers, and only the flag is bound as a parameter.
            // GetSharedByMe reads the HasShare value set here.
            string q = $"UPDATE [dbo].[DocumentDirectories] SET [HasShare]=@hasShare WHERE Id IN ({string.Join(",", ids)}) ";

            using (var con = GetConnection())
            {
                con.Execute(q, new { hasShare });
            }
        }

        /// <summary>
        /// Получить копию имени
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetCopyName(long parentId, string name)
        {
            // Tries the name as given, then "name(0)", "name(1)" and so on until IsExists finds no
            // match. For example, if "Report" and "Report(0)" exist, the result is "Report(1)".
            // After 200 renames the loop stops and returns "name(199)" without checking it again.
            // Each pass is one database query.
            var i = 0;
            var baseName = name;
            while (IsExists(parentId, name) && i < 200)
            {
                name = $"{baseName}({i})";
                i++;
            }

            return name;
        }

        ///<inheritdoc/>
        public List<long> GetSharedByMe(User user)
        {
            if (user == null)
            {
                return new List<long>(0);
            }
            using (var con = GetConnection())
            {
                var dynamicParameters = new DynamicParameters();
                dynamicParameters.Add("@userId", user.Id);
                dynamicParameters.Add("@type", (int)EntityTypes.Directory);
                // Returns the user's own directories that carry either the rights flag or the
                // share flag; organization rows are excluded because their OwnerId is negative.
                var sqlQuery = @"SELECT Id FROM [dbo].[DocumentDirectories] entity with(nolock)  WHERE entity.OwnerId=@userId AND (entity.[HasRights]=1 OR entity.[HasShare]=1)";

                var list = con.Query<long>(sqlQuery, dynamicParameters, commandType: System.Data.CommandType.Text);
                return list.ToList();
            }
        }

        ///<inheritdoc/>
        public List<DocumentDirectory> Get(GetDocumentDirectory request)
        {
            // A null request throws before any SQL is built.
            ArgumentNullException.ThrowIfNull(request);
            // {0} receives parameters, which stays an empty string, and {1} receives the WHERE
            // clause.
            var sqlQuery = _select + @" 
					  {0}
					  {1}
					  ORDER By [Order] ";

            var parameters = string.Empty;
            var conditions = new List<string>();

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                // Deleted rows are left out unless the request asks for them.
                if (!request.IsDelete)
                {
                    conditions.Add($"entity.[IsDeleted]=0");
                }

                if (!string.IsNullOrEmpty(request.Like))
                {
                    // The search text is bound as a parameter and wrapped in % so it matches
                    // anywhere in the name.
                    dynamicParams.Add("@like", $"%{request.Like}%");
                    conditions.Add($"(entity.[Name] Like @like)");
                }

                if (request.ParentId != null)
                {
                    conditions.Add($"entity.[ParentId]=@ParentId");
                    dynamicParams.Add("@ParentId", request.ParentId);
                }
                if (!string.IsNullOrEmpty(request.Name))
                {
                    conditions.Add($"entity.[Name]=@name");
                    dynamicParams.Add("@Name", request.Name);
                }

                var innerCondition = new List<string>();
                // For a non-recursive request, the structural filter comes from Ids. OnlyChildren
                // selects direct children of the ids; OnlyIds selects the ids themselves;
                // otherwise both. With no ids, it selects roots. For example, Ids [3, 4] with
                // neither flag gives "(entity.[Id] IN (3,4) OR entity.[ParentId] IN (3,4))". A
                // recursive request adds no structural filter at all.
                if (request.IsRecursive == false)
                {
                    if (request.Ids.FastAny())
                    {
                        if (request.OnlyChildren)
                        {
                            innerCondition.Add($"entity.[ParentId] IN ({string.Join(",", request.Ids)})");
                        }
                        else
                        {
                            if (request.OnlyIds)
                            {
                                innerCondition.Add($"(entity.[Id] IN ({string.Join(",", request.Ids)}))");
                            }
                            else
                            {
                                innerCondition.Add($"(entity.[Id] IN ({string.Join(",", request.Ids)}) OR entity.[ParentId] IN ({string.Join(",", request.Ids)}))");
                            }
                        }
                    }
                    else
                    {
                        innerCondition.Add($"entity.[ParentId] is null");
                    }
                }
                if (request.User != null)
                {
                    dynamicParams.Add("@OwnerId", request.User.Id);
                }
                if (request.Type != null)
                {
                    // A null or Default type adds no type filter. Other types are tested as bit
                    // flags: a row matches when its Type contains every bit of the requested
                    // value. For example, a request for 4 matches a row of type 6, since 6 & 4 =
                    // 4.
                    if (request.Type != DirectoryType.Default)
                    {
                        dynamicParams.Add("@EntityTypes", (int)EntityTypes.Directory);
                        dynamicParams.Add("@Type", (int)request.Type);

                        if (request.Type == DirectoryType.Favorite)
                        {
                            if (request.User != null)
                            {
                                // For a user's Favorite request, this clause is ORed with the
                                // structural filter, not ANDed. As a result, directories the user
                                // marked as favorites in UserFavorites appear even when they lie
                                // outside the requested parent or ids.
                                innerCondition.Add($"((entity.[Type] & @Type = @Type) OR entity.[Id] IN (SELECT uf.[EntityId] FROM [dbo].[UserFavorites] uf  WHERE uf.[UserId]=@OwnerId AND uf.[Type]=@EntityTypes))");
                            }
                            else
                            {
                                conditions.Add($"(entity.[Type] & @Type = @Type)");
                            }
                        }
                        else
                        {
                            conditions.Add($"(entity.[Type] & @Type = @Type)");
                        }
                    }
                }
                // All structural and favorite alternatives are joined with OR and wrapped in one
                // set of brackets, then ANDed with the other conditions.
                conditions.Add(innerCondition.Count > 0 ? $"({String.Join(" OR ", innerCondition)})" : "");

                dynamicParams.Add("@publicType", (int)DirectoryType.PublicPersonal);

                if (request.User != null)
                {
                    // The customer id is negated so the parameter matches rows owned by the user's
                    // organization.
                    dynamicParams.Add("@OwnerCustomerId", -request.User.CustomerId);
                }
                // When SqlHelper returns an access-rights fragment, a row passes if it is public
                // personal, owned by the user or the user's organization, has no rights entries
                // (only when HasNotRights is set), or has rights entries that satisfy the
                // fragment.
                var condition = SqlHelper.GetConditionAccessRights(request, EntityTypes.Directory);
                if (!string.IsNullOrEmpty(condition))
                {
                    var conditionParams = new List<string>(3);
                    if (request.User != null)
                    {
                        conditionParams.Add($"(entity.Type=@publicType OR entity.[OwnerId]=@OwnerId OR entity.[OwnerId]=@OwnerCustomerId)");
                    }
                    if (request.HasNotRights == true)
                    {
                        conditionParams.Add($"(entity.[HasRights]=0)");
                    }
                    conditionParams.Add($"(entity.[HasRights]=1 AND{condition})");

                    conditions.Add($"({SqlHelper.JoinWhere(conditionParams, " OR ")})");
                }
                else
                {
                    // With no fragment, a user limits results to their own and their
                    // organization's rows. With neither a fragment nor a user, there is no
                    // ownership filter.
                    if (request.User != null)
                    {
                        conditions.Add($"(entity.[OwnerId]=@OwnerId OR entity.[OwnerId]=@OwnerCustomerId)");
                    }
                }

                var where = SqlHelper.GetWhere(conditions, " AND ");
                // parameters is empty, so only the WHERE text reaches the query.
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, parameters, where);
                var list = con.Query<DocumentDirectory>(q, dynamicParams, commandType: System.Data.CommandType.Text);

                return list.ToList();
            }
        }
        /// <summary>
        /// Обновление Timestamp директории
        /// </summary>
        /// <param name="id"></param>
        public void UpdateTimestamp(long id)
        {
            // Sets the timestamp to the server's current UTC time for the single row.
            var sqlQuery = @"UPDATE [dbo].[DocumentDirectories] SET [Timestamp]=getutcdate() WHERE [Id]=@id ";
            using (var con = GetConnection())
            {
                con.Execute(sqlQuery, new { id });
            }
        }

        /// <summary>
        /// Получить список директорий принадлежащих одной организации
        /// </summary>
        /// <param name="customerId">Id организации</param>
        /// <returns></returns>
        public List<DocumentDirectory> GetByCustomerId(int customerId)
        {
            // Results are sorted by the Order column.
            var sqlQuery = _select + @"{0} ORDER By [Order] ";

            var conditions = new List<string>();

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                // customerId is bound once; SQL negates it for the OwnerId comparison.
                dynamicParams.Add("@customerId", customerId);
                // Only rows owned by the organization itself, stored with its negative id, are returned.
                conditions.Add($"entity.[customerId]=@customerId");
                conditions.Add($"entity.[OwnerId]=-@customerId");
                var where = SqlHelper.GetWhere(conditions, " AND ");
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);
                var list = con.Query<DocumentDirectory>(q, dynamicParams, commandType: System.Data.CommandType.Text);

                return list.ToList();
            }
        }

        /// <summary>
        /// получить директории по типу
        /// </summary>
        /// <param name="directoryType"></param>
        /// <returns></returns>
        public List<DocumentDirectory> Get(DirectoryType directoryType)
        {
            // The type is compared by exact equality, unlike the bit test in Get(request). Deleted
            // rows and all owners are included.
            var sqlQuery = _select + @"{0}";

            var conditions = new List<string>();

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                dynamicParams.Add("@directoryType", (int)directoryType);
                conditions.Add($"entity.[Type]= @directoryType");
                var where = SqlHelper.GetWhere(conditions, " AND ");
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);
                var list = con.Query<DocumentDirectory>(q, dynamicParams, commandType: System.Data.CommandType.Text);

                return list.ToList();
            }
        }

        /// <summary>
        /// получить директорию по типу для организаций
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="directoryType"></param>
        /// <returns></returns>
        public DocumentDirectory GetOrganizationDirectory(long customerId, DirectoryType directoryType)
        {
            // The organization's rows are found through the negated customer id.
            var sqlQuery = _select + @"{0}";

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                dynamicParams.Add("@directoryType", (int)directoryType);
                dynamicParams.Add("@ownerId", - customerId);
                var conditions = new List<string>() { "entity.[Type] = @directoryType", "entity.[OwnerId] = @ownerId" };
                var where = SqlHelper.GetWhere(conditions, " AND ");
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);

                // Returns null when nothing matches. With several matches and no ORDER BY, the
                // database decides which row comes first.
                var value = con.QueryFirstOrDefault<DocumentDirectory>(q, dynamicParams, commandType: System.Data.CommandType.Text);
                return value;
            }
        }

        /// <summary>
        /// получить директорию по типу для организаций
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="directoryType"></param>
        /// <returns></returns>
        public DocumentDirectory GetUserDirectory(long userId, DirectoryType directoryType)
        {
            // Same lookup as GetOrganizationDirectory, but with the plain positive user id as
            // owner.
            var sqlQuery = _select + @"{0}";

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                dynamicParams.Add("@directoryType", (int)directoryType);
                dynamicParams.Add("@ownerId", userId);
                var conditions = new List<string>() { "entity.[Type] = @directoryType", "entity.[OwnerId] = @ownerId" };
                var where = SqlHelper.GetWhere(conditions, " AND ");
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);

                // Returns null when the user has no directory of that type.
                var value = con.QueryFirstOrDefault<DocumentDirectory>(q, dynamicParams, commandType: System.Data.CommandType.Text);
                return value;
            }
        }

        ///<inheritdoc/>
        public List<DocumentDirectory> GetUserDirectoriesByCustomer(long customerId, DirectoryType directoryType)
        {
            // The condition "OwnerId > 0" keeps only user-owned rows, leaving out the
            // organization's own rows, which have negative owners.
            var sqlQuery = _select + @"{0}";
            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                dynamicParams.Add("@directoryType", (int)directoryType);
                dynamicParams.Add("@customerId", (int)customerId);
                var conditions = new List<string>() { "entity.[Type] = @directoryType", "entity.[CustomerId] = @customerId", "entity.[OwnerId] > 0" };
                var where = SqlHelper.GetWhere(conditions, " AND ");
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);

                // buffered: true reads all rows before the connection is disposed.
                return con.Query<DocumentDirectory>(q, dynamicParams, buffered: true, commandType: System.Data.CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Получить директории по списку IDшников
        /// </summary>
        /// <param name="ids">Id директорий</param>
        /// <returns></returns>
        public List<DocumentDirectory> Get(List<long> ids)
        {
            // A null list throws. Deleted rows are not filtered out.
            ArgumentNullException.ThrowIfNull(ids);
            var sqlQuery = _select + @"{0}";

            var conditions = new List<string>();

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                // One id is written into the SQL; several go through Dapper's list expansion,
                // which rewrites "IN @ids" into one parameter per element.
                if (ids.Count == 1)
                {
                    conditions.Add($"entity.[Id]={ids.FirstOrDefault()}");
                }
                else
                {
                    dynamicParams.Add("@ids", ids);
                    conditions.Add($"entity.[Id] IN @ids");
                }

                var where = SqlHelper.GetWhere(conditions, " AND ");
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, where);
                var list = con.Query<DocumentDirectory>(q, dynamicParams, commandType: System.Data.CommandType.Text);

                return list.ToList();
            }
        }

        /// <summary>
        /// Получить директории по имени и идшнику личного кабинета
        /// </summary>
        /// <param name="name"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public List<DocumentDirectory> Get(string name, long userId)
        {
            // userId is a long written into the text, while name is bound. Matches are exact,
            // across every parent, and include deleted rows.
            var sqlQuery = $@"{_select} WHERE entity.[OwnerId] = {userId} AND entity.[Name] = @name";

            using (var con = GetConnection())
            {
                var list = con.Query<DocumentDirectory>(sqlQuery, new { name }, commandType: System.Data.CommandType.Text);
                return list.ToList();
            }
        }

        /// <summary>
        /// Проверка на существование директории в родителе
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public bool IsExists(long parentId, string name)
        {
            // Matches on the hash alone, so any owner's directory with this name under this parent
            // counts, including deleted ones. Because parentId is never null here, the hash always
            // covers "name_parentId".
            var sqlQuery = @"SELECT [Id] FROM [dbo].[DocumentDirectories] entity with(nolock)  
					  WHERE entity.[Hash]=@hash";
            var hash = GetHash(name, parentId);

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                dynamicParams.Add("@hash", hash);

                // Reading as long? lets FirstOrDefault return null when there is no row, which
                // becomes false.
                var list = con.Query<long?>(sqlQuery, dynamicParams, commandType: System.Data.CommandType.Text);
                return list.FirstOrDefault() != null;
            }
        }

        /// <summary>
        /// Получить существующую дирректорию
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="name"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        public DocumentDirectory GetExists(long? parentId, string name, long? ownerId)
        {
            // A null ownerId means no owner filter. A null parentId hashes the name alone, so the
            // method then looks for a root-level directory.
            var conditions = new List<string>();
            conditions.Add("entity.[Hash]=@hash");
            if (ownerId != null)
            {
                conditions.Add("entity.[OwnerId]=@ownerId");
            }
            var sqlQuery = _select + " " + SqlHelper.GetWhere(conditions, " AND ");
            var hash = GetHash(name, parentId);
            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                dynamicParams.Add("@hash", hash);
                // @ownerId is bound even when null; the SQL refers to it only when the owner
                // condition was added.
                dynamicParams.Add("@ownerId", ownerId);
                var list = con.Query<DocumentDirectory>(sqlQuery, dynamicParams, commandType: System.Data.CommandType.Text);
                // Returns the first matching row, or null if there is none.
                return list.FirstOrDefault();
            }
        }

        /// <summary>
        /// Копировать структуру директорий
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="customerId"></param>
        /// <returns></returns>
        public List<DocumentDirectory> Copy(long ownerId, int customerId)
        {
            // Each pattern row becomes a new directory that keeps a link to its pattern through
            // PatternId. Patterns of the three public types go to the organization (OwnerId is
            // minus the customer id); all others go to the user.
            var patterns = GetPatterns();
            foreach (var pattern in patterns)
            {
                pattern.CustomerId = customerId;
                pattern.PatternId = pattern.Id;
                pattern.OwnerId = ownerId;
                pattern.AuthorId = ownerId;
                // Marks the copy's description with its pattern origin.
                pattern.Description = "Copy From pattern-" + pattern.Description;

                switch (pattern.Type)
                {
                    case DirectoryType.PublicOrganization:
                        {   
                            pattern.OwnerId = -customerId;
                            break;
                        }

                    case DirectoryType.PublicOrganizationTrash:
                        {   
                            pattern.OwnerId = -customerId;
                            break;
                        }

                    case DirectoryType.PublicPersonal:
                        {
                            pattern.OwnerId = -customerId;
                            break;
                        }
                }
                // Пересобираем структуру
                pattern.ParentId = null;
                pattern.SourceParentId = null;
                // Id 0 makes Save insert. Hash is empty after GetPatterns, so Save hashes the name
                // alone.
                pattern.Id = 0;
            }
            // Save writes the new Ids into the patterns. A copy whose name already exists as a
            // root for the same owner comes back with Id 0.
            Save(patterns);
            return patterns;
        }

        /// <summary>
        /// Удалить директорию
        /// </summary>
        /// <param name="id">Id директории</param>
        /// <param name="ownerId">Id аккаунта к которой привязана директория</param>
        public void Delete(long id, long ownerId)
        {
            // Matches on Id only. Rows copied from a pattern, with PatternId set, are never
            // deleted by this statement.
            var sqlQuery = @"DELETE FROM [dbo].[DocumentDirectories] where [Id]=@id and [PatternId] is null";
            using (var con = GetConnection())
            {
                con.Execute(sqlQuery, new { id, ownerId });
            }
        }

        /// <summary>
        /// Depth-first collection. It adds the directory with this id only if it is a root, then
        /// each direct child of id followed by that child's own descendants. For example, with A(1,
        /// root), B(2, parent 1) and C(3, parent 2), starting from 1 gives A, B, C. Starting from a
        /// non-root id adds only its descendants. The Contains check keeps items from being added
        /// twice.
        /// </summary>
        private static void FillRecursive(List<DocumentDirectory> documentDirectories, long id, List<DocumentDirectory> result)
        {
            foreach (var item in documentDirectories)
            {
                if (result.Contains(item) == false)
                {
                    // Добавить выбранную корневую
                    if (item.Id == id && item.ParentId == null)
                    {
                        result.Add(item);
                        continue;
                    }
                    // Добавить я.родительская
                    if (item.ParentId != null && item.ParentId == id)
                    {
                        result.Add(item);
                        FillRecursive(documentDirectories, item.Id, result);
                    }
                }
            }
        }

        /// <summary>
        /// Поиск директорий по имени
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public List<DocumentDirectory> Search(GetDocumentDirectory request)
        {
            // A null request throws.
            ArgumentNullException.ThrowIfNull(request);
            var sqlQuery = _select + @"{0}
					  {1}
					  ORDER By [Order] ";

            var parameters = string.Empty;
            var conditions = new List<string>();

            using (var con = GetConnection())
            {
                var dynamicParams = new DynamicParameters();
                dynamicParams.Add("@like", request.Like);
                // Substring match on the name, with the wildcards added in SQL around the bound
                // text. Deleted rows are not excluded.
                conditions.Add($"entity.[Name] LIKE '%'+@like +'%'");

                if (request.Type != null)
                {
                    // The type here is compared by exact equality, not by the bit test used in
                    // Get(request).
                    conditions.Add($"entity.[Type]=@Type");
                    dynamicParams.Add("@Type", (int)request.Type);
                }

                // With a user, the user's own rows pass along with any that meet the access
                // fragment. With no user, only the fragment applies. An empty fragment adds no
                // access filter.
                var innerCondition = SqlHelper.GetConditionAccessRightsExists(request, EntityTypes.Directory);
                if (!string.IsNullOrEmpty(innerCondition))
                {
                    if (request.User != null)
                    {
                        dynamicParams.Add("@OwnerId", request.User.Id);
                        conditions.Add($"(entity.[OwnerId]=@OwnerId OR {innerCondition})");
                    }
                    else
                    {
                        conditions.Add(innerCondition);
                    }
                }

                var where = SqlHelper.GetWhere(conditions, " AND ");
                // {0} is filled with the empty parameters string and {1} with the WHERE clause.
                var q = string.Format(CultureInfo.InvariantCulture, sqlQuery, parameters, where);
                var list = con.Query<DocumentDirectory>(q, dynamicParams, commandType: System.Data.CommandType.Text);

                return list.ToList();
            }
        }

        /// <summary>
        /// Пометить как прочитанный
        /// </summary>
        /// <param name="id"></param>
        /// <param name="user"></param>
        /// <param name="readDate"></param>
        public void MarkAsRead(long id, User user, DateTime readDate)
        {
            // A null user throws before the database is touched.
            ArgumentNullException.ThrowIfNull(user);

            // The insert adds a row only when none exists for this directory and user; the update
            // then always sets the date. Together they leave a single row per pair holding the
            // latest readDate.
            var sqlQuery = @"INSERT INTO [dbo].[DirectoryReads]
					   ([DirectoryId]
					   ,[UserId]
					   ,[ReadDate])
				 SELECT
					   @DirectoryId
					   ,@UserId
					   ,@ReadDate 
					   WHERE NOT exists(SELECT top 1 1 FROM [dbo].[DirectoryReads] dr with(nolock) where dr.[DirectoryId]= @DirectoryId AND dr.[UserId]=@UserId);
			  UPDATE [dbo].[DirectoryReads] SET [ReadDate]  = @ReadDate where [DirectoryId]= @DirectoryId AND [UserId]=@UserId
			";

            using (var con = GetConnection())
            {
                con.Execute(sqlQuery, new { DirectoryId = id, UserId = user.Id, ReadDate = readDate });
            }
        }

        ///<inheritdoc/>
        public void MarkAsHasRights(List<long> ids)
        {
            // An empty id list returns without a query.
            if (ids.FastAny() == false)
            {
                return;
            }
            // The ids are written as literal numbers. Get(request) uses HasRights = 1 to decide
            // when the access fragment applies.
            string q = $"UPDATE [dbo].[DocumentDirectories] SET [HasRights]=1 WHERE Id IN ({string.Join(",", ids)}) ";

            using (var con = GetConnection())
            {
                con.Execute(q);
            }
        }
        ///<inheritdoc/>
        public void UnMarkAsHasRights(List<long> ids)
        {
            if (ids.FastAny() == false)
            {
                return;
            }
            // Clears the flag that MarkAsHasRights sets, with the same literal id list.
            string q = $"UPDATE [dbo].[DocumentDirectories] SET [HasRights]=0 WHERE Id IN ({string.Join(",", ids)}) ";

            using (var con = GetConnection())
            {
                con.Execute(q);
            }
        }
        /// <summary>
        /// Смена владельца
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="ownerId"></param>
        public void ChangeOwner(List<long> ids, long ownerId, long? parentId)
        {
            // An empty id list returns without a query.
            if (ids.FastAny() == false)
            {
                return;
            }
            var parameters = new DynamicParameters();
            parameters.Add("@ownerId", ownerId);
            // The new owner is written into the text as a number. The stored Hash is left as it is
            // even when ParentId changes.
            var sqlQuery = $"UPDATE [dbo].[DocumentDirectories] SET [OwnerId]= {ownerId} ";
            // With a parentId, every listed directory moves under that one parent.
            if (parentId.HasValue)
            {
                sqlQuery += ", [ParentId] = @parentId ";
                parameters.Add("@parentId", parentId.Value);
            }
            sqlQuery += " WHERE Id IN (" + string.Join(",", ids) + ")";



            // Disposing in finally closes the connection even if the statement throws, the same as
            // a using block.
            var dbConnection = GetConnection();
            try
            {
                // The UPDATE returns no rows, so Query here just runs the statement.
                dbConnection.Query(sqlQuery, parameters);
            }
            finally
            {

                if (dbConnection != null)
                {
                    dbConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Rewrites the directory's name, hash, owner, parent, customer, pattern and type by its
        /// Id. Color, Size, Order and HasRights keep their stored values.
        /// </summary>
        public void ChangeOwner(DocumentDirectory directory)
        {
            ArgumentNullException.ThrowIfNull(directory);
            var sqlQuery = @"UPDATE [dbo].[DocumentDirectories] SET
						   	[Name]=@Name, [Hash]=@Hash,[OwnerId]=@OwnerId
						   ,[Description]=@Description,[Timestamp]=GETUTCDATE()
						   ,[ParentId]=@ParentId
						   ,[CustomerId]=@customerId
						   ,[PatternId]=@patternId
					       ,[Type]=@Type
					        WHERE [Id]=@Id";

            using (var con = GetConnection())
            {
                var name = directory.Name;
                var parentId = directory.ParentId;
                // A missing hash is computed from the current name and parent. A hash already on
                // the object is kept as it is.
                if (string.IsNullOrEmpty(directory.Hash))
                {
                    var hash = GetHash(name, parentId);
                    directory.Hash = hash;
                }
                con.Execute(sqlQuery, directory);
            }
        }
    }
}
