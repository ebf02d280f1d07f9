/*
 * Stores avatar metadata in dbo.ChatAvatars and links avatars to entities through
 * dbo.ChatAvatarRelations. Each link holds an AvatarId, an EntityId and an integer Type taken from
 * AvatarType. Add creates the avatar row and AddRelation attaches it, and every reader joins the
 * two tables with an inner join, so an avatar is found only once both calls have run. Single
 * lookups return the first row, mostly ordered by descending avatar Id so the newest linked avatar
 * wins, or null when nothing matches. Batch readers pass their ids as a table-valued parameter of
 * type dbo.BigintIdsTable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Dapper;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal.Avatars;

namespace Storage.Server.Dal.Impl.Avatars;

public sealed class AvatarsRepository : RepositoryBase, IAvatarsRepository
{
    public AvatarsRepository()
        : base(ConstsRepositories.StorageServerConnection)
    {
    }

    /// <inheritdoc/>
    public long Add(AvatarsData data)
    {
        // Throws before any connection is taken.
        ArgumentNullException.ThrowIfNull(data, nameof(data));

        // The batch ends with select @@identity, so ExecuteScalar returns the new avatar's Id. The
        // avatar stays unlinked until AddRelation is called with that Id.
        const string sql = @"INSERT INTO [dbo].[ChatAvatars]
						  ([FileName],[ExternalId],[MimeType],[FileSize],[Created],[Json])
                    VALUES (@FileName, @ExternalId, @MimeType, @FileSize, @Created, @Json)
				    
                    select @@identity";

        using var uow = GetConnection();

        // Created is stamped with the application's current UTC time, not with a value taken from
        // data.
        var result = uow.ExecuteScalar<long>(sql,
            new
            {
                data.EntityId,
                Type = (int)data.Type,
                data.FileName,
                data.ExternalId,
                data.MimeType,
                data.FileSize,
                Created = DateTime.UtcNow,
                data.Json,
            },
            commandType: CommandType.Text);

        return result;
    }

    /// <inheritdoc/>
    public long AddRelation(AvatarsDataRelation data)
    {
        ArgumentNullException.ThrowIfNull(data, nameof(data));

        // Inserts the link only when no row with the same AvatarId, EntityId and Type exists, then
        // selects its Id. Calling twice with the same three values therefore returns the same Id
        // and leaves one row.
        const string sqlCommand = @" IF (SELECT TOP 1 1 FROM [dbo].[ChatAvatarRelations] c with(nolock) WHERE c.AvatarId = @AvatarId AND c.EntityId = @EntityId AND c.Type = @Type) IS NULL	
								INSERT INTO [dbo].[ChatAvatarRelations]([AvatarId],[EntityId],[Type]) VALUES(@AvatarId,@EntityId,@Type)

								SELECT Id FROM [dbo].[ChatAvatarRelations] c with(nolock)
								WHERE c.AvatarId = @AvatarId AND c.EntityId = @EntityId AND c.Type = @Type";

        using var uow = GetConnection();

        // ExecuteScalar takes the first column of the first row returned by the trailing SELECT.
        var result = uow.ExecuteScalar<long>(sqlCommand,
            new
            {
                data.EntityId,
                Type = (int)data.Type,
                data.AvatarId,
            },
            commandType: CommandType.Text);

        return result;
    }

    /// <inheritdoc/>
    public void DeleteRelation(PersistAvatarEntity data)
    {
        ArgumentNullException.ThrowIfNull(data, nameof(data));

        // Removes every link of the given entity and type, whichever avatar it points to. The
        // avatar rows themselves stay in dbo.ChatAvatars; DeleteAvatars removes those.
        const string sql = @"	DELETE FROM [dbo].[ChatAvatarRelations] WHERE Type = @type AND EntityId = @entityId";
        using var txn = GetConnection();
        txn.Query(sql, new
        {
            type = data.Type,
            entityId = data.Id
        }, buffered: true, commandType: CommandType.Text);
    }

    /// <inheritdoc/>
    public void DeleteAvatars(IEnumerable<long> ids)
    {
        // Deletes the avatar rows whose Id appears in the Id column of @ids. Links in
        // dbo.ChatAvatarRelations are not touched here.
        const string sql = @"	DELETE FROM [dbo].[ChatAvatars] WHERE Id in (SELECT Id from @ids)";
        using var txn = GetConnection();
        txn.Query(sql, new
        {
            ids = ids.ToLongIds(x => x)
        }, buffered: true, commandType: CommandType.Text);
    }

    /// <inheritdoc/>
    public AvatarEntity Get(long id)
    {
        // ORDER BY 1 sorts on the first selected column, ca.Id. When one avatar has several links,
        // TOP 1 returns one of them, and its EntityId becomes ContactId.
        const string sql = @"SELECT top 1 ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.EntityId as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
							INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					  WHERE ca.Id = @Id  
                      ORDER BY 1 DESC";
        using var txn = GetConnection();
        return txn.Query<AvatarEntity>(sql, new { id }, buffered: true, commandType: CommandType.Text).FirstOrDefault();
    }

    /// <inheritdoc/>
    public AvatarEntity GetByUser(long id)
    {
        // Takes the user's ContactId from the Users table, then returns the newest avatar linked
        // to that contact with type User. For example, a contact linked to avatars 10 and 12 gets
        // 12.
        const string sql = @"SELECT top 1 ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.EntityId as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId] IN(SELECT TOP 1 cu.ContactId FROM [Users] cu with(nolock) where cu.Id=@Id) and car.[Type]=@type  
                    ORDER BY 1 DESC";
        using var txn = GetConnection();
        return txn.Query<AvatarEntity>(sql, new { id, type = (int)AvatarType.User }, buffered: true, commandType: CommandType.Text).FirstOrDefault();
    }

    /// <inheritdoc/>
    public AvatarEntity GetByContact(long id)
    {
        // Runs the same query as GetEntity with AvatarType.User.
        const string sql = @"SELECT top 1 ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId]  = @Id  and car.Type=@type
                      ORDER BY 1 DESC";
        using var txn = GetConnection();
        return txn.Query<AvatarEntity>(sql, new { id, type = (int)AvatarType.User }, buffered: true, commandType: CommandType.Text).FirstOrDefault();
    }

    /// <inheritdoc/>
    public AvatarEntity GetEntity(long id, AvatarType avatarType)
    {
        const string sql = @"SELECT top 1 ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId]  = @Id  and car.Type=@type
                      ORDER BY 1 DESC";
        using var txn = GetConnection();
        return txn.Query<AvatarEntity>(sql,
            new
            {
                id,
                type = (int)avatarType
            }, buffered: true, commandType: CommandType.Text).FirstOrDefault();
    }

    /// <inheritdoc/>
    public IEnumerable<AvatarEntity> GetEntities(long id, AvatarType avatarType)
    {
        // Same query as GetEntity without TOP 1, so every avatar linked to the entity comes back,
        // newest Id first. buffered: true keeps the result readable after the connection is
        // disposed.
        const string sql = @"SELECT ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId]  = @Id  and car.Type=@type
                      ORDER BY 1 DESC";
        using var txn = GetConnection();
        return txn.Query<AvatarEntity>(sql,
            new
            {
                id,
                type = (int)avatarType
            }, buffered: true, commandType: CommandType.Text);
    }

    /// <inheritdoc/>
    public IEnumerable<AvatarEntity> GetByContact(IEnumerable<long> ids)
    {
        var dynamicParameters = new DynamicParameters();

        // Duplicate ids are dropped before the table is built. For example, ids {5, 5, 7} become
        // two rows, {Id = 5} and {Id = 7}. An empty input gives an empty table, and the query
        // returns no rows.
        var tvp = ids
             .Distinct()
             // ReSharper disable once ConvertClosureToMethodGroup
             .Select(x => new { Id = x })
             .Distinct()
             .ToDataTable()
             .AsTableValuedParameter("[dbo].[BigintIdsTable]");

        dynamicParameters.Add("@ids", tvp);
        dynamicParameters.Add("@type", (int)AvatarType.User);

        using var uow = GetConnection();

        // The result has no ORDER BY. The ContactId column tells which contact each row belongs
        // to, and a contact with several avatars yields several rows.
        var result = uow.Query<AvatarEntity>(@"SELECT ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId] IN(SELECT Id FROM @Ids) and car.Type=@type",
            dynamicParameters,
            buffered: true,
            commandType: CommandType.Text);

        return result;
    }

    /// <inheritdoc/>
    public AvatarEntity GetByContactId(long contactId)
    {
        // There is no TOP, so every matching row is read and buffered before FirstOrDefault picks
        // the highest ca.Id.
        const string sqlCommand = @"SELECT ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
                      WHERE [EntityId] = @ContactId  and car.Type=@type
                        ORDER BY  ca.Id desc";
        using var uow = GetConnection();
        return uow.Query<AvatarEntity>(sqlCommand,
            new
            {
                contactId,
                type = (int)AvatarType.User
            },
            buffered: true,
            commandType: CommandType.Text).FirstOrDefault();
    }

    /// <inheritdoc/>
    public AvatarEntity GetByExternalId(string externalId)
    {
        // This query has no type filter and no ORDER BY. If the external id has several links, the
        // row returned is whichever the server yields first.
        const string sqlCommand = @"SELECT  ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
                      WHERE [ExternalId] = @ExternalId ";
        using var uow = GetConnection();
        return uow.Query<AvatarEntity>(sqlCommand,
            new
            {
                externalId,
            },
            buffered: true,
            commandType: CommandType.Text).FirstOrDefault();
    }

    /// <inheritdoc/>
    public IEnumerable<AvatarEntity> GetEntities(IEnumerable<long> ids, AvatarType avatarType)
    {
        // The connection is taken before the table-valued parameter is built. The two steps do not
        // depend on each other.
        using var uow = GetConnection();

        var tvp = ids
             .Distinct()
             // ReSharper disable once ConvertClosureToMethodGroup
             .Select(x => new { Id = x })
             .Distinct()
             .ToDataTable()
             .AsTableValuedParameter("[dbo].[BigintIdsTable]");

        // Unlike GetByContact, the avatar type is chosen by the caller and rows come back with the
        // newest avatar Id first.
        var result = uow.Query<AvatarEntity>(@"SELECT ca.[Id], ca.[MimeType], ca.[FileName], ca.[Json],car.[EntityId] as [ContactId] 
						FROM [dbo].[ChatAvatars] ca with(nolock) 
						INNER JOIN [dbo].[ChatAvatarRelations] car  with(nolock)  ON car.[AvatarId]=ca.[Id]
					WHERE car.[EntityId]  IN (SELECT Id FROM @Ids)  and car.Type=@type
                      ORDER BY 1 DESC",
            new
            {
                Ids = tvp,
                type = (int)avatarType
            },
            buffered: true,
            commandType: CommandType.Text);

        return result;
    }
}
